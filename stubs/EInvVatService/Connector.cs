// Stand-in for the tax portal's client library (namespace EInvVatService): the portal server is
// replaced by a folder store shared by every Connector on the machine (EINVVAT_PORTAL_DIR, else
// EInvVatPortal under the user's local application data). No URL is ever contacted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EInvVatService;

/// <summary>
/// Login through the indexer keeps the first UNP pair with nine digits, and get_Connect only checks
/// that the URL is absolute http or https; listing, fetching and sending work only after both. Each
/// document is stored as its number plus .xml. The first send, by the provider, must carry a
/// verified signature for that UNP, and the portal adds its own signature before storing it. A
/// later send by the recipient appends the recipient's signature only if it verifies against the
/// stored XML. The return value reports the call, Ticket holds the portal's verdict and LastError
/// the failure text.
/// </summary>
public class Connector
{
    internal const string PortalName = "Автоматизированный сервис портала АИС УСФ";

    internal string Unp;
    bool connected;

    public string LastError { get; internal set; } = "";

    public Ticket Ticket { get; private set; }

    /// <summary>Login: params are ";KEY=VALUE" pairs, UNP= followed by 9 digits. Flags are not used.</summary>
    public int this[string parameters, int flags]
    {
        get
        {
            foreach (var pair in parameters.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var keyValue = pair.Split('=', 2);
                if (keyValue.Length == 2 && keyValue[0] == "UNP" && Regex.IsMatch(keyValue[1], @"^\d{9}$"))
                {
                    Unp = keyValue[1];
                    return 0;
                }
            }
            return Fail("Не задан УНП: ожидается UNP= и 9 цифр");
        }
    }

    public int get_Connect(string url)
    {
        if (Unp == null) return Fail("Вход не выполнен");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            return Fail("Неверный адрес портала: " + url);
        connected = true;
        return 0;
    }

    public EDocument CreateEDoc => new EDocument(this);

    /// <summary>fromDate is "yyyy-MM-ddTHH:mm:ss" or empty for all; null when not connected.</summary>
    public DocList get_GetList(string fromDate)
    {
        if (!connected)
        {
            Fail("Нет соединения с порталом");
            return null;
        }
        var from = fromDate == "" ? DateTime.MinValue
            : DateTime.ParseExact(fromDate, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        var docs = Directory.GetFiles(StoreDir(), "*.xml").Select(Stored)
            .Where(d => d.Document.get_GetXmlNodeValue("issuance/recipient/unp") == Unp && d.Received >= from)
            .OrderBy(d => d.Received).ToList();
        return new DocList(docs, Unp);
    }

    public EDocument get_GetEDoc(string number)
    {
        if (!connected)
        {
            Fail("Нет соединения с порталом");
            return null;
        }
        if (!File.Exists(StorePath(number)))
        {
            Fail($"Документ {number} не найден на портале");
            return null;
        }
        return Stored(StorePath(number));
    }

    public int get_SendEDoc(EDocument doc)
    {
        if (!connected) return Fail("Нет соединения с порталом");
        var index = Enumerable.Range(0, doc.GetSignCount).LastOrDefault(i => doc.get_GetSignProperty(i, "SIG_SIGNER", 0) == Unp, -1);
        if (index < 0 || doc.get_VerifySign(index, 0) != 0) return Fail($"Документ не подписан УНП {Unp}");

        var number = doc.Document.get_GetXmlNodeValue("issuance/general/number");
        var path = StorePath(number);
        if (!File.Exists(path))
        {
            if (doc.Document.get_GetXmlNodeValue("issuance/provider/unp") != Unp)
                return Answer(1, $"Поставщик документа {number} не является отправителем");
            var stored = new EDocument(this, doc) { Received = DateTime.Now };
            stored.Signs.Add(EDocument.MakeSign(stored.Document.Xml, PortalName, PortalName, "BY", "Минск", "МНС РБ"));
            stored.Save(path);
            return Answer(0, $"Документ {number} принят");
        }

        var original = Stored(path);
        if (original.Document.get_GetXmlNodeValue("issuance/recipient/unp") != Unp)
            return Answer(1, $"Документ с номером {number} уже существует");
        if (original.Signs.Any(s => s["SIG_SIGNER"] == Unp))
            return Answer(1, $"Документ {number} уже подписан получателем");
        original.Signs.Add(doc.Signs[index]);
        if (original.get_VerifySign(original.GetSignCount - 1, 0) != 0)
            return Answer(1, $"Документ {number} отличается от принятого порталом");
        original.Save(path);
        return Answer(0, $"Документ {number} подписан получателем");
    }

    internal int Fail(string message)
    {
        LastError = message;
        return 1;
    }

    int Answer(int accepted, string message)
    {
        Ticket = new Ticket { Accepted = accepted, Message = message };
        return 0;
    }

    EDocument Stored(string path)
    {
        var doc = new EDocument(this);
        _ = doc.Document[path];
        return doc;
    }

    static string StorePath(string number) => Path.Combine(StoreDir(), number + ".xml");

    static string StoreDir()
    {
        var dir = Environment.GetEnvironmentVariable("EINVVAT_PORTAL_DIR");
        if (string.IsNullOrEmpty(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EInvVatPortal");
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The portal's answer to the last sent document: Accepted 0 means accepted.</summary>
public class Ticket
{
    public int Accepted { get; set; }
    public string Message { get; set; }
}

/// <summary>Invoices addressed to the logged-in UNP; paths "document/number" and "document/status".</summary>
public class DocList
{
    readonly List<EDocument> docs;
    readonly string unp;

    internal DocList(List<EDocument> docs, string unp)
    {
        this.docs = docs;
        this.unp = unp;
    }

    public int Count => docs.Count;

    public string this[int index, string path] => path switch
    {
        "document/number" => docs[index].Document.get_GetXmlNodeValue("issuance/general/number"),
        "document/status" => docs[index].Signs.Any(s => s["SIG_SIGNER"] == unp) ? "COMPLETED" : "IN_PROGRESS",
        _ => "",
    };
}
