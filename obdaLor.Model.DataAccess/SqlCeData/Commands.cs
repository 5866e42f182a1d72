using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;
using obdaLor.Model.DataContract;
using obdaLor.Model.Common;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database
    {
        public partial class Keywords
        {
            /// <summary>
            /// Oversee commands for database queries of Keyword documents
            /// </summary>
            private partial class Commands
            {
                /// <summary>
                /// Perform a search using the keyword phrase parameter.  Only search results that include all 
                /// keywords specified in the keyword search phrase is included in the results.
                /// <param name="keywordPhrase">String of pace separated keywords on which to perform a search.</param>
                /// </summary>
                public ExObservableCollection<KeywordSearchResult> Find(string keywordPhrase, CancellationToken cancellationToken)
                {
                    // Only results from the first keyword are ever added; later keywords only
                    // raise the hit count of pages already found. A page must therefore match the
                    // first keyword to appear in the result at all.
                    List<KeywordSearchResult> searchResult = new List<KeywordSearchResult>();

                    //parses the keyword phrase into keywords based on the space delimitter
                    var keywords = keywordPhrase.Split(' ');

                    //iterate through each keyword to execute queries
                    for (int i = 0; i < keywords.Length; i++)
                    {
                        //It is possible that the user has "aborted" the search operator by clicking on another button.
                        //This CancellationToken is our way to find this out.
                        if(cancellationToken.IsCancellationRequested) return new ExObservableCollection<KeywordSearchResult>(); 

                        // Keywords are trimmed and upper-cased before building the command.
                        // Repeated spaces in the phrase yield empty keywords, and each still
                        // counts toward keywords.Length below.
                        var keyword = keywords[i].Trim().ToUpper();

                        //get the appropriate sql command for the keyword
                        SqlCeCommand cmd = FindCommand(keyword);

                        try
                        {
                            //if not using connection pooling, a new connection is created for foreach search.
                            //if using connection pooling, the local reference to the SqlCeConnection is already outlined
                            if (!_databaseEngine.UseConnectionPooling)
                                cmd.Connection.Open();
                            else if (_databaseEngine.UseConnectionPooling && cmd.Connection.State != ConnectionState.Open)
                                cmd.Connection.Open();

                            // A null result set ends the whole search with an empty collection,
                            // not just this keyword.
                            SqlCeResultSet results = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
          
                            if (results == null) return new ExObservableCollection<KeywordSearchResult>();

                            //iterate through each result in the search
                            while (results.Read())
                            {
                                // GetString throws on a NULL column. The catch below then discards
                                // every result gathered so far and returns an empty collection.
                                var pageNumber = results.GetString(results.GetOrdinal("PageNumber"));
                                var docTitle = results.GetString(results.GetOrdinal("Title"));
                                var docSection = results.GetString(results.GetOrdinal("Section"));

                                KeywordSearchResult sr = new KeywordSearchResult()
                                {
                                    Section = docSection,
                                    Title = docTitle,
                                    Page = pageNumber
                                };

                                //check to see if this document is already appended to the keyword search
                                int index = searchResult.IndexOf(sr);
                                // IndexOf relies on KeywordSearchResult equality to treat rows for
                                // the same document as one entry.
                                if (index == -1)    //this is the first time this document has been included in the search
                                {
                                    //to optimize the algorithm, only add search results in initial search
                                    if (i == 0)
                                        searchResult.Add(sr);
                                }
                                else                //we have seen this document before.  increment it hits property
                                {
                                    // A page that matches the same keyword in several rows gains
                                    // several hits. That can lift it past the keyword count
                                    // without matching every keyword.
                                    searchResult[index].Hits += 1;
                                }
                            }
                        }
                        catch
                        {
                            // Any failure for any keyword empties the whole search result rather
                            // than returning a partial list.
                            return new ExObservableCollection<KeywordSearchResult>();
                        }
                        finally
                        {
                            // Pooled connections are left open for reuse; only per-query
                            // connections are closed here.
                            if (!_databaseEngine.UseConnectionPooling && cmd.Connection.State == ConnectionState.Open)
                            {
                                cmd.Connection.Close();
                            }
                        }
                    }

                    //at this point the Keyword document's searchResult list we have the complete result list
                    //we have to convert our searchResult list (which has a hits property) to a list
                    //that only contains documents matching every keyword

                    var docs = new ExObservableCollection<KeywordSearchResult>();
                    // Example: for "pump valve", a page found once by each keyword reaches Hits >=
                    // 2 and is kept. This only holds if Hits starts at 1 when a result is created.
                    foreach (KeywordSearchResult sr in searchResult)
                    {
                        //check to see if document has the same amount of hits as the number of keywords
                        if (sr.Hits >= keywords.Length)
                            docs.Add(sr);
                    }

                    return docs;
                }

                /// <summary>
                /// Perform a search of all the keywords associated with a particular page
                /// </summary>
                /// <param name="keywordPhrase">Keywords that should be searched on the page</param>
                public List<string> FindOnPage(string pageNumber, string keywordPhrase)
                {
                    //parses the keyword phrase into keywords based on the space delimitter and run a
                    //search against each keyword.  if the keyword is found, it is appended to the
                    //search result list.

                    var keywords = keywordPhrase.Split(' ');
                    // Every matching row is added, so a keyword found in several rows on the page
                    // appears several times.
                    List<string> searchResult = new List<string>();

                    foreach(var keyword in keywords)
                    {
                        // Unlike Find, the keyword goes to FindOnPageCommand without trimming or
                        // upper-casing.
                        var cmd = FindOnPageCommand(keyword);

                        try
                        {
                            // The page number is set per keyword because each keyword builds a
                            // fresh command.
                            cmd.Parameters["@pagenumber"].Value = pageNumber;

                            // With pooling, the connection is not opened here, so it must already
                            // be open.
                            if (!_databaseEngine.UseConnectionPooling)
                                cmd.Connection.Open();

                            var results = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);

                            while (results.Read())
                            {
                                var searchKeyword = results.GetString(results.GetOrdinal("Keyword")).Trim();
                                searchResult.Add(searchKeyword);
                            }
                        }
                        catch
                        {
                            // One failing keyword discards the keywords already found.
                            return new List<string>();
                        }
                        finally
                        {
                            if (!_databaseEngine.UseConnectionPooling && cmd.Connection.State == ConnectionState.Open)
                            {
                                cmd.Connection.Close();
                            }
                        }
                    }

                    return searchResult;
                }
            }
        }
    }
}
