// Stand-in for the calligraphy archive's OData data service (CalligraphyService.svc), which is not
// part of this code: it speaks, in the Atom format, the part of the OData protocol that the client's
// System.Data.Services.Client context sends, and keeps in memory whatever properties it is sent,
// starting from data.xml. Run it as: CalligraphyService.exe [address] (with mono on Linux).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CalligraphyService
{
    public static class Program
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        /// <summary>
        /// Each entity set's entries by ID; a set that nothing was added to yet is empty.
        /// </summary>
        private static readonly Dictionary<string, SortedDictionary<int, Entity>> _sets =
            new Dictionary<string, SortedDictionary<int, Entity>>();

        private static string _root;

        private class Entity
        {
            public int ID;
            public Dictionary<string, XElement> Properties = new Dictionary<string, XElement>();
            public byte[] Media;
            public string MediaType;
        }

        public static void Main(string[] args)
        {
            _root = args.Length > 0 ? args[0] : "http://localhost:8080/CalligraphyService.svc/";
            XDocument data = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.xml"));
            foreach (XElement entry in data.Root.Elements())
            {
                Add(entry.Name.LocalName, entry.Elements());
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(_root);
            listener.Start();
            Console.WriteLine("Listening on " + _root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    Answer(context.Response, 400, null);
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            Console.WriteLine(request.HttpMethod + " " + request.RawUrl);
            string path = request.Url.AbsolutePath.Substring(new Uri(_root).AbsolutePath.Length);
            // Only a set name with an optional key in parentheses matches. So $metadata, a media
            // stream at /$value and navigation paths such as T_Rubbing(1)/T_Photo all get 404
            // here, whereas an OData service answers each of them.
            Match match = Regex.Match(path, @"^(\w+)(?:\((\d*)\))?$");
            if (!match.Success)
            {
                Answer(response, 404, null);
                return;
            }
            string setName = match.Groups[1].Value;
            SortedDictionary<int, Entity> set = SetOf(setName);
            Entity entity = null;
            if (match.Groups[2].Length > 0 && !set.TryGetValue(int.Parse(match.Groups[2].Value), out entity))
            {
                Answer(response, 404, null);
                return;
            }

            if (request.HttpMethod == "GET" && entity != null)
            {
                Answer(response, 200, Document(EntryXml(setName, entity, Expand(request))));
            }
            else if (request.HttpMethod == "GET")
            {
                Answer(response, 200, Document(FeedXml(setName, set, request)));
            }
            else if (request.HttpMethod == "POST" && entity == null)
            {
                if (request.ContentType.StartsWith("application/atom+xml"))
                {
                    entity = Add(setName, PropertiesOf(request));
                }
                else
                {
                    // A media resource: its entry is made here, and the client's MERGE sets its
                    // properties next.
                    entity = Add(setName, new XElement[0]);
                    using (MemoryStream media = new MemoryStream())
                    {
                        request.InputStream.CopyTo(media);
                        entity.Media = media.ToArray();
                    }
                    entity.MediaType = request.ContentType;
                }
                response.AddHeader("Location", _root + EditLink(setName, entity));
                Answer(response, 201, Document(EntryXml(setName, entity, new string[0])));
            }
            else if ((request.HttpMethod == "MERGE" || request.HttpMethod == "PUT") && entity != null)
            {
                Update(entity, PropertiesOf(request));
                Answer(response, 204, null);
            }
            else
            {
                Answer(response, 405, null);
            }
        }

        private static SortedDictionary<int, Entity> SetOf(string setName)
        {
            SortedDictionary<int, Entity> set;
            if (!_sets.TryGetValue(setName, out set))
            {
                set = new SortedDictionary<int, Entity>();
                _sets.Add(setName, set);
            }
            return set;
        }

        /// <summary>
        /// Stores a new entry under the next ID of its set.
        /// </summary>
        private static Entity Add(string setName, IEnumerable<XElement> properties)
        {
            SortedDictionary<int, Entity> set = SetOf(setName);
            Entity entity = new Entity();
            entity.ID = set.Count == 0 ? 1 : set.Keys.Last() + 1;
            Update(entity, properties);
            set.Add(entity.ID, entity);
            return entity;
        }

        /// <summary>
        /// Takes every property sent, as it was sent; the key stays the one that the entry has.
        /// </summary>
        private static void Update(Entity entity, IEnumerable<XElement> properties)
        {
            foreach (XElement property in properties)
            {
                entity.Properties[property.Name.LocalName] = new XElement(property);
            }
            entity.Properties["ID"] = new XElement(D + "ID", new XAttribute(M + "type", "Edm.Int32"), entity.ID);
        }

        private static IEnumerable<XElement> PropertiesOf(HttpListenerRequest request)
        {
            return XDocument.Load(request.InputStream).Descendants(M + "properties").Elements().ToList();
        }

        private static string[] Expand(HttpListenerRequest request)
        {
            string expand = request.QueryString["$expand"];
            return string.IsNullOrEmpty(expand) ? new string[0] : expand.Split(',');
        }

        private static XElement FeedXml(string setName, SortedDictionary<int, Entity> set, HttpListenerRequest request)
        {
            IEnumerable<Entity> entities = set.Values;
            string filter = request.QueryString["$filter"];
            if (!string.IsNullOrEmpty(filter))
            {
                entities = entities.Where(new Filter(filter).Parse());
            }
            string orderBy = request.QueryString["$orderby"];
            if (!string.IsNullOrEmpty(orderBy))
            {
                // $orderby is read as one property compared as a number, with missing or
                // non-numeric values first. OData also allows several keys, desc and ordering by
                // strings, none of which this stub reads, so "Name desc" leaves the stored order.
                entities = entities.OrderBy(e => Number(e, orderBy.Trim()));
            }
            string[] expand = Expand(request);
            return new XElement(Atom + "feed",
                new XElement(Atom + "id", _root + setName),
                new XElement(Atom + "title", setName),
                entities.Select(e => EntryXml(setName, e, expand)));
        }

        private static double Number(Entity entity, string property)
        {
            XElement value;
            double number;
            entity.Properties.TryGetValue(property, out value);
            return value != null && double.TryParse(value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                ? number : double.MinValue;
        }

        private static string EditLink(string setName, Entity entity)
        {
            return setName + "(" + entity.ID + ")";
        }

        /// <summary>
        /// Writes an entry, with each navigation property of expand inline: T_Xxx is the entry of
        /// the set T_Xxx whose ID the property XxxID holds.
        /// </summary>
        private static XElement EntryXml(string setName, Entity entity, string[] expand)
        {
            string link = EditLink(setName, entity);
            XElement entry = new XElement(Atom + "entry",
                new XElement(Atom + "id", _root + link),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("title", setName), new XAttribute("href", link)));
            foreach (string navigation in expand)
            {
                XElement key;
                Entity related = null;
                int id;
                // The related entry is found only through a property named after the navigation
                // minus its first two characters, plus ID, and only one level deep. A collection
                // such as T_Rubbing's T_RubbingPhoto comes back as an empty entry link, where
                // OData inlines a feed of the related entries.
                if (entity.Properties.TryGetValue(navigation.Substring(2) + "ID", out key) && int.TryParse(key.Value, out id))
                {
                    SetOf(navigation).TryGetValue(id, out related);
                }
                entry.Add(new XElement(Atom + "link",
                    new XAttribute("rel", D.NamespaceName + "/related/" + navigation),
                    new XAttribute("type", "application/atom+xml;type=entry"),
                    new XAttribute("title", navigation),
                    new XAttribute("href", link + "/" + navigation),
                    new XElement(M + "inline", related == null ? null : EntryXml(navigation, related, new string[0]))));
            }
            XElement properties = new XElement(M + "properties", entity.Properties.Values);
            if (entity.Media == null)
            {
                entry.Add(new XElement(Atom + "content", new XAttribute("type", "application/xml"), properties));
            }
            else
            {
                entry.Add(
                    new XElement(Atom + "link", new XAttribute("rel", "edit-media"), new XAttribute("href", link + "/$value")),
                    new XElement(Atom + "content", new XAttribute("type", entity.MediaType), new XAttribute("src", link + "/$value")),
                    properties);
            }
            return entry;
        }

        private static XElement Document(XElement root)
        {
            root.Add(new XAttribute(XNamespace.Xml + "base", _root),
                new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M));
            return root;
        }

        private static void Answer(HttpListenerResponse response, int status, XElement body)
        {
            response.StatusCode = status;
            response.AddHeader("DataServiceVersion", "1.0;");
            if (body != null)
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(body.ToString(SaveOptions.DisableFormatting));
                response.ContentType = "application/atom+xml;charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// A $filter of eq comparisons of a property with an integer, string, true/false or null
        /// literal, joined by and/or, with parentheses.
        /// </summary>
        private class Filter
        {
            private readonly List<string> _tokens;
            private int _next;

            public Filter(string text)
            {
                _tokens = Regex.Matches(text, @"'(?:[^']|'')*'|[()]|[^\s()]+").Cast<Match>().Select(m => m.Value).ToList();
            }

            public Func<Entity, bool> Parse()
            {
                Func<Entity, bool> condition = Or();
                if (_next != _tokens.Count)
                    throw new FormatException("Unexpected " + _tokens[_next]);
                return condition;
            }

            private string Take()
            {
                if (_next == _tokens.Count)
                    throw new FormatException("Unexpected end of $filter");
                return _tokens[_next++];
            }

            private bool TakeIf(string token)
            {
                if (_next < _tokens.Count && _tokens[_next] == token)
                {
                    _next++;
                    return true;
                }
                return false;
            }

            private Func<Entity, bool> Or()
            {
                Func<Entity, bool> condition = And();
                while (TakeIf("or"))
                {
                    Func<Entity, bool> left = condition, right = And();
                    condition = e => left(e) || right(e);
                }
                return condition;
            }

            private Func<Entity, bool> And()
            {
                Func<Entity, bool> condition = Comparison();
                while (TakeIf("and"))
                {
                    Func<Entity, bool> left = condition, right = Comparison();
                    condition = e => left(e) && right(e);
                }
                return condition;
            }

            private Func<Entity, bool> Comparison()
            {
                if (TakeIf("("))
                {
                    Func<Entity, bool> inner = Or();
                    if (!TakeIf(")"))
                        throw new FormatException("Missing )");
                    return inner;
                }
                string property = Take();
                // Only eq is understood, with none of the other operators or functions of OData's
                // $filter. Anything else throws a FormatException, which Main answers with 400.
                if (Take() != "eq")
                    throw new FormatException("Only eq is understood");
                string literal = Take();
                return e => IsEqual(e, property, literal);
            }

            /// <summary>
            /// The client writes integers and booleans in the same form as the literals, so those
            /// compare as text; a string literal drops its quotes first.
            /// </summary>
            private static bool IsEqual(Entity entity, string property, string literal)
            {
                XElement value;
                entity.Properties.TryGetValue(property, out value);
                bool isNull = value == null || (string)value.Attribute(M + "null") == "true";
                if (literal == "null" || isNull)
                    return literal == "null" && isNull;
                if (literal.StartsWith("'"))
                    return value.Value == literal.Substring(1, literal.Length - 2).Replace("''", "'");
                return value.Value == literal;
            }
        }
    }
}
