/*
 * Package extension methods that find or create the fixed page part and the structure part at
 * fixed paths, then read the page XML and split it into text phrases. FixedPagePhrases calls
 * FixedPageCanvasXElements, which calls FixedPageXDocument, which calls FixedPagePackagePart, so a
 * missing page part is created before anything is read. A phrase is the glyph text of one canvas
 * that has child canvases, joined top to bottom. Phrases that match a long list of patterns, such
 * as sizes, counts, headings and notes, are dropped, as are phrases equal to the page number.
 * Every method rewraps failures in an Exception with a prefixed message and the inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;


using static obdaLor.Model.Documents.xpsPage;

using System.Text.RegularExpressions;

namespace obdaLor.Model.Documents
{
	public static class Extensions
	{
		/// <summary>
		/// Returns the part at the fixed path, or creates it empty with a text/xml content type and
		/// a package-level relationship of the given type; creating needs a package opened for
		/// writing.
		/// </summary>
		public static PackagePart FixedPagePackagePart(this Package package)
		{
			// Forward slashes: Mono's PackUriHelper keeps backslashes in a part name, .NET turns them into these.
			var partName = "Documents/1/Pages/1.fpage";
			const string relationshipType = "http://schemas.ralbevik.com/ebook/2007/ralbevik/page";

			// CreatePartUri turns the relative "Documents/1/Pages/1.fpage" into the absolute part
			// name "/Documents/1/Pages/1.fpage".
			var uriPart = PackUriHelper.CreatePartUri(new Uri(partName, UriKind.Relative));

			try
			{
				if (!package.PartExists(uriPart))
				{
					PackagePart relationPart = package.CreatePart(uriPart, @"text/xml");
					package.CreateRelationship(relationPart.Uri, TargetMode.Internal, relationshipType);

					return relationPart;
				}

				return package.GetPart(uriPart);
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Error retrieving fixed page package part. {0}", ex.Message), ex);
			}
		}

		/// <summary>
		/// Same find-or-create pattern as FixedPagePackagePart, for the document structure part and
		/// its own relationship type.
		/// </summary>
		public static PackagePart FixedPageStructurePart(this Package package)
		{
			var partName = "Documents/1/Structure/DocStructure.struct";
			const string relationshipType = "http://schemas.ralbevik.com/ebook/2007/ralbevik/pagestructure";

			var uriPart = PackUriHelper.CreatePartUri(new Uri(partName, UriKind.Relative));

			try
			{
				if (!package.PartExists(uriPart))
				{
					PackagePart relationPart = package.CreatePart(uriPart, @"text/xml");
					package.CreateRelationship(relationPart.Uri, TargetMode.Internal, relationshipType);

					return relationPart;
				}

				return package.GetPart(uriPart);
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Error retrieving fixed page structure package part. {0}", ex.Message), ex);
			}
		}

		/// <summary>
		/// Opens the part read-only; a part that the call above just created is empty and fails to
		/// load, which is reported here.
		/// </summary>
		public static XDocument FixedPageXDocument(this Package package)
		{
			try
			{
				PackagePart part = package.FixedPagePackagePart();

				return XDocument.Load(part.GetStream(FileMode.Open, FileAccess.Read));
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Error retrieving fixed page XDocument. {0}", ex.Message), ex);
			}
		}


		/// <summary>
		/// Needs a root FixedPage with a direct Canvas child, or a null reference is wrapped below.
		/// It returns Canvas elements at any depth under that top canvas that have at least one
		/// direct Canvas child. The filter is deferred, so it runs when the caller enumerates.
		/// </summary>
		public static IEnumerable<XElement> FixedPageCanvasXElements(this Package package)
		{
			try
			{
				string fixedPageNamespace = "http://schemas.microsoft.com/xps/2005/06";
				XNamespace ns = fixedPageNamespace;

				var topCanvas = package.FixedPageXDocument().Element(ns + "FixedPage").Element(ns + "Canvas");
				return topCanvas.Descendants(ns + "Canvas").Where(element => element.Element(ns + "Canvas") != null);
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Error retrieving fixed page canvas XElements. {0}", ex.Message), ex);
			}
		}

		/// <summary>
		/// Returns distinct phrases in canvas order; pageNumber is compared as text with each
		/// finished phrase, so the printed page number is not reported.
		/// </summary>
		public static List<xpsPagePhrase> FixedPagePhrases(this Package package, string pageNumber)
		{
			try
			{
				var theList = new List<xpsPagePhrase>();

				// A phrase that matches any one of these patterns is dropped; the list is rebuilt
				// on every call.
				var exceptions = new List<Regex>();
				exceptions.Add(new Regex(@"^—$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^[\*\+@]", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^\s*(((\d*\.?\d*[0-9]+\d*)|([0-9]+\d*\.\d*) )\s*[xX]\s*){2}((\d*\.?\d*[0-9]+\d*)|([0-9]+\d*\.\d*))\s*$", RegexOptions.ExplicitCapture));		//1.5 x 2 x 3
				exceptions.Add(new Regex(@"^\d+(/\d+)?\u0022?\s*[xX]\s*\d+(/\d+)?\u0022?$", RegexOptions.ExplicitCapture));																			//1" x 1/4"
				exceptions.Add(new Regex(@"^\d+(/\d+)?\u0022?\s*[xX]\s*\d+(/\d+)?\s*[xX]\s*\d+(/\d+)?\u0022?$", RegexOptions.ExplicitCapture));											//1" x 1 x 1"
				exceptions.Add(new Regex(@"^(\d+)?\.\d+\u0022?$", RegexOptions.ExplicitCapture));																									//.3"
				exceptions.Add(new Regex(@"^\(\d{1}\)$", RegexOptions.ExplicitCapture));																											//(2)
				exceptions.Add(new Regex(@"^\d{1,2}$", RegexOptions.ExplicitCapture));																												//1-99
				exceptions.Add(new Regex(@"^(\d+(/\d+)?\s*[xX]\s*){1,2}$", RegexOptions.ExplicitCapture));																							//1 x     1 x 
				exceptions.Add(new Regex(@"^\d+,\s*\d+(,\s*\d)?$", RegexOptions.ExplicitCapture));																									//12,000
				exceptions.Add(new Regex(@"^\(-?\d{1,4}\)?$", RegexOptions.ExplicitCapture));																										//(123   -123
				exceptions.Add(new Regex(@"^\(.\)$", RegexOptions.ExplicitCapture));																												//(&)
				// Anchored only at the end, so any phrase ending in a number, a space and x is
				// dropped, such as "Size 2 x".
				exceptions.Add(new Regex(@"\d+(/\d+)?\u0022?\s[xX]$", RegexOptions.ExplicitCapture));																												// 1 {space} x
				exceptions.Add(new Regex(@"^\d+(/\d+)?\s[xX&\-à]\s\d+(/\d+)?\u0022?$", RegexOptions.ExplicitCapture));																								// 1 {space} x {space} 1
				exceptions.Add(new Regex(@"^All Taxes Extra$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Suggested resale prices$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Suggested trade prices$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Price adjustments", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Price changes", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Price correction", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Price decrease", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Price increase", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^New page", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^No changes", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Taxes en supplément$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Prix suggérés pour revente$", RegexOptions.ExplicitCapture));
				// Unanchored at the end, so any phrase with text before "de prix" is dropped
				// wherever that text occurs.
				exceptions.Add(new Regex(@"^.+de prix", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Pas de changement", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Nouvelle page$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^\d{1,2}\s\w{3,4}/\d\d$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Number$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^POA$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^[Pp]roduct addition", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^[Pp]roduct deletion", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Products moved", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Price &", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Price$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"pour revente$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Taxes en", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^\w{3,4}\s\d{1,2}/\d\d$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Repl\.?\s\w{3,4}\s\d{1,2}/\d\d", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^Rempl\.?\s\w{3,4}/\d\d", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^[Ss]ee\s[Pp]", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^[Ss]ize$", RegexOptions.ExplicitCapture));
				exceptions.Add(new Regex(@"^([xX]\s*\d+|[xX]\s*\d+/\d+)$",RegexOptions.ExplicitCapture));

				string fixedPageNamespace = "http://schemas.microsoft.com/xps/2005/06";
				XNamespace ns = fixedPageNamespace;

				var canvases = package.FixedPageCanvasXElements();
				// Descendants also walks nested canvases, so a canvas's phrase includes the glyphs
				// of its child canvases, and a child that qualifies on its own gives a second
				// phrase.
				foreach (var element in canvases)
				{
					var matches = element.Descendants(ns + "Glyphs");
					// Orders the glyphs top to bottom by their OriginY value; glyphs on one line
					// keep page order, and a glyph without OriginY comes first.
					var groupResults = matches.OrderBy(element1 => (double?)element1.Attribute("OriginY"));

					var newPhrase = new xpsPagePhrase();
					foreach (var glyph in groupResults)
					{
						// A glyph with no UnicodeString (indices only) adds no text, and one with no
						// Name adds no name.
						var text = (string)glyph.Attribute("UnicodeString") ?? "";

						// Text that starts with "." and has more than one dot, such as a dotted
						// leader "....", is skipped, while ".95" is kept.
						if(text.StartsWith("."))
						{
							if (text.Count(c => c == '.') > 1)
							{
								continue;
							}
						}

						// Pieces are joined without separators, so "12" then ".50" gives "12.50".
						newPhrase.Content += text;
						if (glyph.Attribute("Name") != null)
						{
							newPhrase.Names.Add(glyph.Attribute("Name").Value);
						}
					}

					// Surrounding whitespace and then any leading hyphens are removed, so " -12.50
					// " becomes "12.50"; hyphens elsewhere stay.
					newPhrase.Content = newPhrase.Content.Trim();
					newPhrase.Content = newPhrase.Content.TrimStart(new char[] { '-' });
					newPhrase.Content = newPhrase.Content.Replace(@"”", '\u0022'.ToString());			//Convert closing double quote to ".
					
					// With pageNumber "14", a phrase "14" is dropped, and so is any one-character
					// phrase.
					if (newPhrase.Content.Length >= 2 && newPhrase.Content != pageNumber)				//Single characters are almost always not price changes.
					{
						//Check for exceptions
						var isException = false;
						// The first matching pattern ends the check.
						foreach (var regex in exceptions)
						{
							if(regex.IsMatch(newPhrase.Content))
							{
								isException = true;
								break;
							}
						}
						if (!isException)
						{
							// Contains relies on xpsPagePhrase's equality, so what counts as a
							// duplicate is decided by that type.
							if (!theList.Contains(newPhrase))		//Do not add duplicate phrases.
							{
								theList.Add(newPhrase);
							}
						}
					}
					
				}

				return theList;
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Error retrieving fixed page phrases. {0}", ex.Message), ex);
			}
		}
	}
}
