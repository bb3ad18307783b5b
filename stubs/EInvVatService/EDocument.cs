// Stand-in for the tax portal's client library (namespace EInvVatService): an e-invoice with its
// signatures. Signing stands in for the hardware token: a signature is a set of properties and a
// SHA-256 digest over the document's root element and those properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace EInvVatService;

/// <summary>
/// Holds an invoice's XML in Document and its signatures as property dictionaries. Each signature
/// has a DIGEST over the root element's XML and its other properties in ordinal key order, so
/// verifying recomputes the digest and a change to either part fails. Signing needs a logged-in
/// Connector and names the signer after whichever of provider or recipient has the connector's UNP,
/// else after the UNP itself. Save writes an EDoc wrapper with an optional received attribute and
/// one Signature per dictionary. Load reads that form back, or takes a plain invoice XML with no
/// signatures. Failures set the connector's LastError and return 1.
/// </summary>
public class EDocument
{
    readonly Connector connector;
    internal readonly List<Dictionary<string, string>> Signs = new();
    internal DateTime Received;

    internal EDocument(Connector connector, EDocument copyOf = null)
    {
        this.connector = connector;
        Document = new Document(connector, this);
        if (copyOf == null) return;
        Document.Xml = (XmlDocument)copyOf.Document.Xml.Clone();
        Signs.AddRange(copyOf.Signs);
    }

    public Document Document { get; }

    public int GetSignCount => Signs.Count;

    public string get_GetSignProperty(int index, string name, int flags) =>
        index >= 0 && index < Signs.Count && Signs[index].TryGetValue(name, out var value) ? value : "";

    public int get_VerifySign(int index, int flags)
    {
        if (index < 0 || index >= Signs.Count) return connector.Fail($"Нет подписи с номером {index}");
        return Digest(Document.Xml, Signs[index]) == Signs[index]["DIGEST"] ? 0
            : connector.Fail("Подпись не соответствует документу: документ или подпись изменены");
    }

    public int get_Sign(int flags)
    {
        if (connector.Unp == null) return connector.Fail("Вход не выполнен: ключ подписи недоступен");
        if (Document.Xml == null) return connector.Fail("Документ не загружен");
        var name = new[] { "provider", "recipient" }
            .Where(p => Document.get_GetXmlNodeValue($"issuance/{p}/unp") == connector.Unp)
            .Select(p => Document.get_GetXmlNodeValue($"issuance/{p}/name")).FirstOrDefault() ?? connector.Unp;
        Signs.Add(MakeSign(Document.Xml, connector.Unp, name, "BY", "", name));
        return 0;
    }

    public int get_SaveToFile(string path)
    {
        try
        {
            Save(path);
            return 0;
        }
        catch (Exception e)
        {
            return connector.Fail(e.Message);
        }
    }

    /// <summary>The document's XML as Base64 broken into lines.</summary>
    public string get_GetData(int flags) => Document.Xml == null ? ""
        : Convert.ToBase64String(Encoding.UTF8.GetBytes(Document.Xml.OuterXml), Base64FormattingOptions.InsertLineBreaks);

    internal static Dictionary<string, string> MakeSign(XmlDocument xml, string signer, string commonName,
        string country, string locality, string organization)
    {
        var sign = new Dictionary<string, string>
        {
            ["SIG_SIGNER"] = signer,
            ["SIGNDATE"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            ["2.5.4.3"] = commonName,
            ["2.5.4.6"] = country,
            ["2.5.4.7"] = locality,
            ["2.5.4.10"] = organization,
        };
        sign["DIGEST"] = Digest(xml, sign);
        return sign;
    }

    static string Digest(XmlDocument xml, Dictionary<string, string> sign)
    {
        var text = new StringBuilder(xml.DocumentElement.OuterXml);
        foreach (var (name, value) in sign.Where(p => p.Key != "DIGEST").OrderBy(p => p.Key, StringComparer.Ordinal))
            text.Append('\n').Append(name).Append('=').Append(value);
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>Saved form: &lt;EDoc&gt; holding the invoice and one &lt;Signature&gt; per signature.</summary>
    internal void Save(string path)
    {
        var saved = new XmlDocument { PreserveWhitespace = true };
        var root = saved.AppendChild(saved.CreateElement("EDoc"));
        if (Received != default)
            ((XmlElement)root).SetAttribute("received", Received.ToString("s", CultureInfo.InvariantCulture));
        root.AppendChild(saved.ImportNode(Document.Xml.DocumentElement, true));
        foreach (var sign in Signs)
        {
            var signature = root.AppendChild(saved.CreateElement("Signature"));
            foreach (var (name, value) in sign)
            {
                var property = (XmlElement)signature.AppendChild(saved.CreateElement("Property"));
                property.SetAttribute("name", name);
                property.InnerText = value;
            }
        }
        saved.Save(path);
    }

    internal void Load(XmlDocument file)
    {
        Signs.Clear();
        Received = default;
        if (file.DocumentElement.Name != "EDoc")
        {
            Document.Xml = file;
            return;
        }
        var content = new XmlDocument { PreserveWhitespace = true };
        content.AppendChild(content.ImportNode(file.DocumentElement.ChildNodes.OfType<XmlElement>().First(e => e.Name != "Signature"), true));
        Document.Xml = content;
        if (DateTime.TryParse(file.DocumentElement.GetAttribute("received"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var received))
            Received = received;
        foreach (XmlElement signature in file.DocumentElement.GetElementsByTagName("Signature"))
            Signs.Add(signature.ChildNodes.OfType<XmlElement>().ToDictionary(p => p.GetAttribute("name"), p => p.InnerText));
    }
}

/// <summary>The XML of an EDocument: load, read nodes by slash path, validate.</summary>
public class Document
{
    readonly Connector connector;
    readonly EDocument owner;
    internal XmlDocument Xml;

    internal Document(Connector connector, EDocument owner)
    {
        this.connector = connector;
        this.owner = owner;
    }

    /// <summary>Loads an XML file, plain or in the saved form with signatures.</summary>
    public int this[string path]
    {
        get
        {
            if (!File.Exists(path)) return connector.Fail("Файл не найден: " + path);
            try
            {
                var file = new XmlDocument { PreserveWhitespace = true };
                file.Load(path);
                owner.Load(file);
                return 0;
            }
            catch (XmlException e)
            {
                return connector.Fail("Ошибка разбора XML: " + e.Message);
            }
        }
    }

    /// <summary>Path from the root element, e.g. issuance/general/number; a last segment @name is an attribute.</summary>
    public string get_GetXmlNodeValue(string path) => Xml?.SelectSingleNode("/" + path)?.InnerText ?? "";

    public string get_GetXmlNodeAttribute(string path) => get_GetXmlNodeValue(path);

    /// <summary>Validates against an XSD file; backslashes in its path are folder separators.</summary>
    public int get_ValidateXml(string xsdPath, int flags)
    {
        if (Xml == null) return connector.Fail("Документ не загружен");
        string error = null;
        try
        {
            var schemas = new XmlSchemaSet();
            schemas.Add(null, xsdPath.Replace('\\', Path.DirectorySeparatorChar));
            Xml.Schemas = schemas;
            Xml.Validate((_, e) => error ??= e.Message);
        }
        catch (Exception e) when (e is IOException or XmlException or XmlSchemaException)
        {
            error = e.Message;
        }
        return error == null ? 0 : connector.Fail("Ошибка проверки по схеме: " + error);
    }
}
