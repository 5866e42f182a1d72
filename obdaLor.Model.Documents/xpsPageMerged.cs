using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xaml;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Controls;
using System.Windows;


namespace obdaLor.Model.Documents
{
    public class xpsPageMerged
    {
        /// <summary>
        /// Takes only the first page of the first document reference in each package; pages come
        /// out in list order. An empty list yields a sequence holding one empty document.
        /// </summary>
        public static FixedDocumentSequence Create(List<XpsDocument> xpsPages)
        {
            List<PageContent> pages = new List<PageContent>();
            foreach (XpsDocument xpsPage in xpsPages )
            {
                var reference =
                xpsPage.GetFixedDocumentSequence().References.First();

                // Passing false reuses an already loaded document instead of forcing a fresh load.
                var document = reference.GetDocument(false);

                pages.Add(document.Pages[0]);
            }

            return Create(pages);
        }

        public static FixedDocumentSequence Create(IEnumerable<PageContent> pages)
        {
            FixedDocumentSequence newSequence = new FixedDocumentSequence();

            // Create the document reference for our FixedDocument
            DocumentReference documentReference =
                new DocumentReference();

            // Create the new document
            FixedDocument document = new FixedDocument();
            // Binds the document before pages are added; the reference is added to the sequence
            // only after all pages.
            documentReference.SetDocument(document);

            PageContent pageCopy;
            foreach (PageContent page in pages)
            {
                // Create the page content to add
                pageCopy = new PageContent();

                //Copia alt
                pageCopy.Source = page.Source;

                //Copier også denne (der styrer hvor printeren starter) så ikke alle dokumenter bliver printed med forskudt side 
                ((IUriContext)pageCopy).BaseUri =
                    ((IUriContext)page).BaseUri;

                // Loads the page root now from the copied Source and BaseUri, so a bad source
                // fails here rather than at print time.
                pageCopy.GetPageRoot(true);

                document.Pages.Add(pageCopy);
            }

            // Add the document to the FixedDocumentSequence
            newSequence.References.Add(documentReference);

            return newSequence;
        }
    }
}
