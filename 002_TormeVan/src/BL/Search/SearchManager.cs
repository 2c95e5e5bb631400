/*
 * Maintains a Lucene full-text index in a "lucene_index" folder under the process's current
 * directory, and answers queries against it. Records arrive as JSON objects: each top-level
 * property becomes a stored text field, and the nested "Properties" payload is flattened into
 * fields prefixed "Additional_". The search method filters on those prefixed fields as intents,
 * and GetExistingIntents reads them back as a catalogue of known values. Each write opens its own
 * IndexWriter and commits before closing, so a reader opened afterwards sees the change.
 * ReIndexAllOnboardings feeds database records through IndexDocument, and SearchIndex returns its
 * matches as a JSON string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Documents.Extensions;
using Lucene.Net.Index;
using Lucene.Net.Index.Extensions;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TormeVan.Data;
using TormeVan.ServiceProvider;

namespace TormeVan.BL.Search
{
    public class SearchManager
    {
        /// <summary>
        /// Absolute index path; it depends on the working directory at construction time, so the
        /// same process must not change it between writes and reads.
        /// </summary>
        private readonly string _luceneDir;
        /// <summary>
        /// Shared by every writer and reader in this class; each call opens and closes its own
        /// writer or reader on it.
        /// </summary>
        private readonly FSDirectory _directory;
        /// <summary>
        /// Assigned only when ReIndexAllOnboardings runs; no other method reads it.
        /// </summary>
        private ApplicationDbContext _context;

        /// <summary>
        /// Creates the index folder before opening it, so a first run on a clean machine gets an
        /// empty folder rather than a missing path.
        /// </summary>
        public SearchManager()
        {
            _luceneDir = Path.Combine(Environment.CurrentDirectory, "lucene_index");
            EnsureLuceneDirectory();
            _directory = FSDirectory.Open(_luceneDir);
        }

        /// <summary>
        /// Recomputes the same path as the constructor and does nothing when the folder already
        /// exists.
        /// </summary>
        public static void EnsureLuceneDirectory()
        {
            string luceneDir = Path.Combine(Environment.CurrentDirectory, "lucene_index");
            var dir = new DirectoryInfo(luceneDir);
            if (!dir.Exists)
            {
                dir.Create();
            }
        }
        

        /// <summary>
        /// OpenMode.CREATE discards whatever index is in the folder and the commit writes an empty
        /// one, which leaves a valid but document-free index.
        /// </summary>
        public void ResetIndex()
        {
            using (var analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48))
            {
                var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer);
                config.SetOpenMode(OpenMode.CREATE);

                // The writer holds Lucene's write lock until disposed, and another writer cannot
                // open on the same directory while that lock is held.
                var writer = new IndexWriter(_directory, config);
                writer.Commit();
                writer.Dispose();
            }
        }

        /// <summary>
        /// Uses the default open mode, which appends to an existing index, and removes every
        /// document whose Id field holds the given token. A numeric id such as 42 is tokenized by
        /// the StandardAnalyzer to "42" at indexing, so Term("Id", "42") matches it.
        /// </summary>
        public void DeleteIndex(int id)
        {
            using (var analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48))
            {
                using (var writer = new IndexWriter(_directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer)))
                {
                    var idTerm = new Term("Id", id.ToString());
                    writer.DeleteDocuments(idTerm);
                    writer.Commit();
                }
            }
        }

        /// <summary>
        /// Builds one document per JSON object. Each property value is stored through ToString, so
        /// strings go in as their text and nested objects or arrays go in as JSON text.
        /// "Properties" is added both raw by this loop and flattened by the helper.
        /// </summary>
        public void IndexDocument(JObject obj)
        {
            using (var analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48))
            {
                using (var writer = new IndexWriter(_directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer)))
                {
                    var doc = new Document();

                    foreach (var prop in obj.Properties())
                    {
                        doc.AddTextField(prop.Name, prop.Value.ToString(), Field.Store.YES); // Store values in the index
                    }

                    // Handle "Properties" separately
                    HandleAdditionalProperties(obj, doc);

                    // The object must carry an "Id" property; without it this line throws before
                    // anything is written, and the exception leaves the method.
                    var id = obj["Id"].ToString();
                    var idTerm = new Term("Id", id);
                    // UpdateDocument deletes documents matching the term and then adds the new
                    // one, so indexing the same Id twice replaces the entry instead of duplicating
                    // it.
                    writer.UpdateDocument(idTerm, doc);
                    writer.Commit();
                }
            }
        }


        /// <summary>
        /// Accepts "Properties" as a JSON object or as a string holding JSON, which may itself be a
        /// JSON string literal wrapping the object. Any failure, including an unsupported token
        /// type, is caught and logged, and the document keeps only its top-level fields.
        /// </summary>
        private static void HandleAdditionalProperties(JObject obj, Document doc)
        {
            // A JSON null is a token of type Null rather than a C# null, so it passes this check,
            // reaches the throw below, and is logged.
            if (obj["Properties"] != null)
            {
                try
                {
                    JToken propertiesToken = obj["Properties"];

                    JObject propObj = null;
                    if (propertiesToken.Type == JTokenType.Object)
                    {
                        propObj = (JObject)propertiesToken;
                    }
                    else if (propertiesToken.Type == JTokenType.String)
                    {
                        string propText = propertiesToken.Value<string>();

                        if (!string.IsNullOrWhiteSpace(propText) &&
                            propText.TrimStart().StartsWith("\"") &&
                            propText.TrimEnd().EndsWith("\""))
                        {
                            // Double-encoded case: a text such as "{\"a\":1}" in quotes first
                            // deserializes to the plain string {"a":1}, which the next line parses
                            // as an object.
                            string unwrapped = JsonConvert.DeserializeObject<string>(propText);
                            propObj = JsonConvert.DeserializeObject<JObject>(unwrapped);
                        }
                        else
                        {
                            propObj = JsonConvert.DeserializeObject<JObject>(propText);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Unsupported token type for 'Properties': " + propertiesToken.Type);
                    }

                    // Deserializing the text null to a JObject yields null, in which case no
                    // additional fields are added.
                    if (propObj != null)
                    {
                        foreach (var prop in propObj.Properties())
                        {
                            // If the property is an array, index each value.
                            if (prop.Value.Type == JTokenType.Array)
                            {
                                // Each array element becomes its own field under one name; "Tags":
                                // ["a","b"] adds two Additional_Tags fields.
                                foreach (var value in prop.Value)
                                {
                                    doc.AddTextField("Additional_" + prop.Name, value.ToString(), Field.Store.YES);
                                }
                            }
                            // If the property is an object, index each of its pairs.
                            else if (prop.Value.Type == JTokenType.Object)
                            {
                                // Inner pairs take their own names and drop the outer key: "Meta":
                                // {"color":"red"} adds Additional_color with value red.
                                foreach (JProperty pair in prop.Value)
                                {
                                    doc.AddTextField("Additional_" + pair.Name, pair.Value.ToString(), Field.Store.YES);
                                }
                            }
                            // Otherwise, index it as a single text field.
                            else
                            {
                                doc.AddTextField("Additional_" + prop.Name, prop.Value.ToString(), Field.Store.YES);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error handling additional properties: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Existing entries are replaced by Id and nothing is reset first, so documents for rows no
        /// longer in the table stay indexed. Each record opens, commits and closes its own writer.
        /// </summary>
        public void ReIndexAllOnboardings()
        {
            _context = ServiceLocator.GetService<ApplicationDbContext>();
            // The whole table is loaded and every record is indexed.
            var onboardings = _context.Onboardings.ToList();
            foreach (var onboarding in onboardings)
            {
                // Skips records whose runtime type is JObject or a type JObject derives from; all
                // other records are converted to JSON first.
                if (!onboarding.GetType().IsAssignableFrom(typeof(JObject)))
                {
                    // Ignore drops properties that would loop back to an object already being
                    // serialized, such as a navigation property pointing back to its parent,
                    // instead of throwing.
                    JsonSerializerSettings settings = new JsonSerializerSettings()
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    };
                    JObject o = JObject.FromObject(onboarding, JsonSerializer.Create(settings));
                    IndexDocument(o);
                }
            }
        }

        /// <summary>
        /// Returns a JSON array of field-to-value objects, or null when anything fails, including a
        /// missing index, a relative or malformed URL, or an unparsable query string.
        /// </summary>
        public string SearchIndex(string searchText, string urlContext, bool shortResults, Dictionary<string, List<string>> intentSearchParams, int maxCount = 1000)  
        {
            try
            {
                HashSet<string> fieldNames = new HashSet<string>();

                using (var reader = DirectoryReader.Open(_directory))
                {
                    IndexSearcher searcher = new IndexSearcher(reader);
                    
                    // Loads every stored document on each call to learn all field names, so the
                    // cost grows with index size. Those names become the default search fields and
                    // the keys of each result.
                    for (int i = 0; i < reader.MaxDoc; i++)
                    {
                        var doc = reader.Document(i);

                        foreach (var field in doc.Fields)
                        {
                            fieldNames.Add(field.Name);
                        }
                    }
                    
                    var analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
                    string[] fieldsArray = new string[fieldNames.Count];
                    fieldNames.CopyTo(fieldsArray);
                    
                    // The URL must be absolute, since new Uri throws on a relative one. For a path
                    // /Products/Item and fields Id and Name this appends Id:"/products/item"^10 OR
                    // Name:"/products/item"^10, boosting documents that mention the current page.
                    if (!string.IsNullOrWhiteSpace(urlContext))
                    {
                        var uri = new Uri(urlContext);
                        var path = uri.AbsolutePath.ToLower();
                        var pathSearchText = string.Join(" OR ", fieldNames.Select(field => $"{QueryParserBase.Escape(field)}:\"{path}\"^10"));
                        searchText = $"{searchText} {pathSearchText}";
                    }
                    
                    StringBuilder combinedIntentQuery = new StringBuilder("", 150);

                    // Values for one key are joined with OR and keys are joined with AND.
                    // {"color":["red","blue"], "size":["L"]} yields " AND (Additional_color:"red"
                    // OR Additional_color:"blue") AND (Additional_size:"L")". Keys with null,
                    // empty or all-empty lists add nothing.
                    if (intentSearchParams != null && intentSearchParams.Count > 0)
                    {
                        foreach (var prop in intentSearchParams)
                        {
                            List<string> values = prop.Value;
                            if (values != null && values.Count > 0)
                            {
                                var valueQueries = values.Where(v => !string.IsNullOrEmpty(v))
                                                        .Select(v => $"Additional_{QueryParserBase.Escape(prop.Key)}:\"{QueryParserBase.Escape(v)}\"");
                                if (valueQueries.Any())
                                {
                                    var propQuery = string.Join(" OR ", valueQueries);
                                    
                                    combinedIntentQuery.Append($" AND ({propQuery})");
                                }
                            }
                        }
                    }
                    
                    // Unqualified terms are searched in every known field and combined with OR;
                    // leading wildcards such as *item are allowed.
                    var queryParser = new MultiFieldQueryParser(LuceneVersion.LUCENE_48, fieldsArray, analyzer);
                    queryParser.DefaultOperator = Operator.OR;
                    queryParser.AllowLeadingWildcard = true;
                    
                    string finalSearchText = searchText;
                    if (combinedIntentQuery.Length > 0)
                    {
                        // The text and page path are grouped so the first AND joins all of them; with no
                        // text the intents stand alone, without their leading AND.
                        finalSearchText = string.IsNullOrWhiteSpace(searchText)
                            ? combinedIntentQuery.ToString().Substring(" AND ".Length)
                            : $"({searchText}) {combinedIntentQuery}";
                    }

                    // Parsing an empty string throws in Lucene's classic parser, so no text, no
                    // URL and no intents ends in the catch and a null result.
                    var query = queryParser.Parse(finalSearchText);
                    // Keeps at most maxCount hits, highest score first.
                    var hits = searcher.Search(query, maxCount).ScoreDocs;
                    var results = new List<object>();

                    foreach (var hit in hits)
                    {
                        var foundDoc = searcher.Doc(hit.Doc);
                        // Every known field name gets a key; Get returns null for fields the
                        // document lacks and only the first value of multi-valued fields such as
                        // Additional_Tags.
                        var item = new Dictionary<string, string>();

                        // Iterate through each field and retrieve its value
                        foreach (var field in fieldsArray)
                        {
                            // For short results, keep only the core fields.
                            if (shortResults)
                            {
                                // Short mode keeps firstimage, uid, name, id, title and
                                // description in any letter case, plus fields starting with prop_,
                                // so all Additional_ fields are left out.
                                if (field.ToLower() != "firstimage" && 
                                    field.ToLower() != "uid" && 
                                    field.ToLower() != "name" && 
                                    field.ToLower() != "id" && 
                                    field.ToLower() != "title" && 
                                    field.ToLower() != "description" && 
                                    !field.StartsWith("prop_", StringComparison.OrdinalIgnoreCase)) continue;
                            }

                            // add field value to result.
                            item[field] = foundDoc.Get(field);
                        }

                        results.Add(item);
                    }
                    var aggregatedResults = results.Distinct().ToList();
                    return JsonConvert.SerializeObject(aggregatedResults);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Prefixes slash, underscore, asterisk and caret with a backslash, so /a_b becomes \/a\_b;
        /// backslash itself is not in the list, so inserted backslashes are not escaped again.
        /// </summary>
        private static string SafeWildcard(string path)
        {
            // Escape special characters that might carry meaning in Lucene syntax
            path = path.Replace("/", "\\/")  // Forward slashes
                    .Replace("_", "\\_")   // Underscore
                    .Replace("*", "\\*")   // Asterisk (wildcard in Lucene)
                    .Replace("^", "\\^");  // Caret (boosting operator)

            return path;
        }
        
        /// <summary>
        /// Maps each Additional_ field name, prefix removed, to its distinct sorted values across
        /// all documents. An empty result also comes back when the index cannot be opened or
        /// reading fails.
        /// </summary>
        public Dictionary<string, List<string>> GetExistingIntents()
        {
            var existingIntents = new Dictionary<string, List<string>>();
            try
            {
                using (var reader = DirectoryReader.Open(_directory))
                {
                    // Iterate through all documents
                    for (int i = 0; i < reader.MaxDoc; i++)
                    {
                        var doc = reader.Document(i);
                        foreach (var field in doc.Fields)
                        {
                            // Process only fields that are additional properties.
                            if (field.Name.StartsWith("Additional_"))
                            {
                                string propName = field.Name.Substring("Additional_".Length);
                                string fieldValue = field.GetStringValue();

                                if (!string.IsNullOrEmpty(fieldValue))
                                {
                                    // Ensure the property is a key even if no value is parsed.
                                    if (!existingIntents.ContainsKey(propName))
                                    {
                                        existingIntents[propName] = new List<string>();
                                    }

                                    // Try to parse the value as a JArray
                                    JArray jsonArray = null;
                                    try
                                    {
                                        // Plain text such as red throws here and a number such as
                                        // 5 parses to a non-array, so both fall through to the
                                        // raw-value branch.
                                        jsonArray = JsonConvert.DeserializeObject(fieldValue) as JArray;
                                    }
                                    catch (Exception)
                                    {
                                        // Not a JSON array; proceed with raw value.
                                    }

                                    if (jsonArray != null)
                                    {
                                        // Add each element of the JSON array.
                                        foreach (var token in jsonArray)
                                        {
                                            // Array elements are added without a duplicate check;
                                            // the cleanup pass below removes repeats.
                                            existingIntents[propName].Add(token?.Value<string>());
                                        }
                                    }
                                    else
                                    {
                                        // Fallback: add the raw stored string.
                                        if (!existingIntents[propName].Contains(fieldValue))
                                        {
                                            existingIntents[propName].Add(fieldValue);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Clean up: remove duplicates and sort.
                    foreach (var key in existingIntents.Keys.ToList())
                    {
                        // OrderBy on strings uses the default culture-aware comparer, so the order
                        // can differ between machine cultures.
                        existingIntents[key] = existingIntents[key]
                            .Distinct()
                            .OrderBy(x => x)
                            .ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error extracting existing intents: " + ex.Message);
                return new Dictionary<string, List<string>>();
            }

            return existingIntents;
        }
    }
}
