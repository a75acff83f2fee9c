// Stands in for Loqate's address capture (https://api.addressy.com/Capture/Interactive/Find/v1.10/xmla.ws and
// Retrieve/v1.00/xmla.ws: LoqateUtility), with its XML table answers, searching the files of data/Loqate:
//   Keys.txt        the account keys that are accepted, one a line (another key gets Loqate's "Unknown key" error)
//   Addresses.txt   one address a line, tab-separated: Id Company Line1 Line2 City PostalCode CountryIso2 CountryName
// Find: a postcode (or its start) or a street finds its addresses; several at one postcode or street come back as
// a container (Type Postcode or Street) whose addresses a Find with Container lists (at most Limit rows, default 10).
// Retrieve: the address of an Id.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ScribeServer
{
    public class Loqate
    {
        static readonly string[] FindColumns = { "Id", "Type", "Text", "Highlight", "Description" };
        static readonly string[] RetrieveColumns = { "Id", "Company", "Line1", "Line2", "Line3", "Line4", "Line5", "City", "PostalCode", "CountryIso2", "CountryName", "Label", "Type" };

        readonly string folder;

        public Loqate(string folder)
        {
            this.folder = folder;
        }

        class Address
        {
            public string id, company, line1, line2, city, postalCode, iso2, country;

            public string Street { get { return Regex.Replace(line1, @"^[\d\w]*\d[\d\w]*[,\s]+", ""); } }
        }

        /// The XML answer of a request to /Capture/Interactive/<Find|Retrieve>/<version>/xmla.ws
        public string Answer(string[] parts, NameValueCollection query)
        {
            string key = query["Key"];
            if (string.IsNullOrEmpty(key) || !Lines("Keys.txt").Contains(key.Trim()))
                return Error("2", "Unknown key", "The key you are using to access the service was not found.", "Please check that the key is correct. It should be in the form AA11-AA11-AA11-AA11.");
            string service = parts.Length > 2 ? parts[2] : "";
            if (Server.Is(service, "Find"))
            {
                int limit;
                return Find(query["Text"] ?? "", query["Container"], query["Countries"], int.TryParse(query["Limit"], out limit) ? limit : 10);
            }
            if (Server.Is(service, "Retrieve"))
                return Retrieve(query["Id"]);
            return Error("1", "Unknown service", "The service " + service + " does not exist.", "Use Find or Retrieve.");
        }

        string Find(string text, string container, string countries, int limit)
        {
            List<Address> all = Addresses();
            if (!string.IsNullOrEmpty(countries))
            {
                string[] codes = countries.Split(',').Select(c => c.Trim()).ToArray();
                all = all.Where(a => codes.Any(c => Server.Is(c, a.iso2))).ToList();
            }
            if (!string.IsNullOrEmpty(container))
            {
                string[] c = container.Split('|');
                IEnumerable<Address> inside = c.Length == 2 && c[0] == "PC" ? all.Where(a => Normal(a.postalCode) == c[1])
                    : c.Length == 3 && c[0] == "ST" ? all.Where(a => Server.Is(a.Street, c[1]) && Server.Is(a.city, c[2]))
                    : Enumerable.Empty<Address>();
                return Table(FindColumns, inside.Select(AddressRow).Take(limit));
            }
            if (text.Trim().Length == 0)
                return Error("1001", "Text or Container Required", "The Text or Container parameters were not supplied.", "Please check that you have supplied a Text or Container parameter.");

            string normal = Normal(text);
            List<Address> byPostcode = all.Where(a => Normal(a.postalCode).StartsWith(normal)).ToList();
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            if (byPostcode.Count > 0)
            {
                foreach (IGrouping<string, Address> g in byPostcode.GroupBy(a => Normal(a.postalCode)))
                    rows.Add(g.Count() == 1 ? AddressRow(g.First()) : Row("PC|" + g.Key, "Postcode", g.First().postalCode, g.First().city + " - " + g.Count() + " Addresses"));
            }
            else
            {
                string words = text.Trim().ToLowerInvariant();
                foreach (IGrouping<string, Address> g in all.Where(a => (a.line1 + " " + a.city).ToLowerInvariant().Contains(words)).GroupBy(a => a.Street + "|" + a.city))
                    rows.Add(g.Count() == 1 ? AddressRow(g.First()) : Row("ST|" + g.Key, "Street", g.First().Street, g.First().city + " - " + g.Count() + " Addresses"));
            }
            return Table(FindColumns, rows.Take(limit));
        }

        string Retrieve(string id)
        {
            Address a = Addresses().FirstOrDefault(x => x.id == id);
            if (a == null)
                return Error("1001", "Id Invalid", "The Id parameter supplied was invalid.", "Try including an Id from a Find result.");
            string[] lines = { a.company, a.line1, a.line2, a.city, a.postalCode, a.country };
            return Table(RetrieveColumns, new[] { new Dictionary<string, string>
            {
                { "Id", a.id }, { "Company", a.company }, { "Line1", a.line1 }, { "Line2", a.line2 }, { "Line3", "" }, { "Line4", "" }, { "Line5", "" },
                { "City", a.city }, { "PostalCode", a.postalCode }, { "CountryIso2", a.iso2 }, { "CountryName", a.country },
                { "Label", string.Join("\n", lines.Where(l => !string.IsNullOrEmpty(l))) }, { "Type", string.IsNullOrEmpty(a.company) ? "Residential" : "Commercial" },
            } });
        }

        static Dictionary<string, string> AddressRow(Address a)
        {
            string text = string.Join(", ", new[] { a.company, a.line1, a.line2 }.Where(l => !string.IsNullOrEmpty(l)));
            return Row(a.id, "Address", text, a.city + " " + a.postalCode);
        }

        static Dictionary<string, string> Row(string id, string type, string text, string description)
        {
            // Highlight is always an empty string here, unlike Loqate's Find, which fills it with
            // the ranges of matched characters in Text and Description.
            return new Dictionary<string, string> { { "Id", id }, { "Type", type }, { "Text", text }, { "Highlight", "" }, { "Description", description } };
        }

        static string Error(string number, string description, string cause, string resolution)
        {
            return Table(new[] { "Error", "Description", "Cause", "Resolution" }, new[] { new Dictionary<string, string>
            {
                { "Error", number }, { "Description", description }, { "Cause", cause }, { "Resolution", resolution },
            } });
        }

        static string Table(string[] columns, IEnumerable<Dictionary<string, string>> rows)
        {
            List<Dictionary<string, string>> list = rows.ToList();
            XElement table = new XElement("Table", new XAttribute("Columns", columns.Length), new XAttribute("Rows", list.Count),
                new XElement("Columns", columns.Select(c => new XElement("Column", new XAttribute("Name", c)))),
                new XElement("Rows", list.Select(r => new XElement("Row", columns.Select(c => new XAttribute(c, r.TryGetValue(c, out string v) ? v ?? "" : ""))))));
            return new XDeclaration("1.0", "utf-8", null) + "\n" + table;
        }

        static string Normal(string postcode)
        {
            return Regex.Replace(postcode ?? "", @"\s", "").ToUpperInvariant();
        }

        List<Address> Addresses()
        {
            return Lines("Addresses.txt").Select(l => l.Split('\t')).Where(f => f.Length >= 8 && f[0] != "Id")
                .Select(f => new Address { id = f[0], company = f[1], line1 = f[2], line2 = f[3], city = f[4], postalCode = f[5], iso2 = f[6], country = f[7] }).ToList();
        }

        IEnumerable<string> Lines(string name)
        {
            string file = Path.Combine(folder, name);
            return File.Exists(file) ? File.ReadAllLines(file).Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")) : Enumerable.Empty<string>();
        }
    }
}
