using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EInvVat.DDApiClient;
using EInvVat.DDApiClient.Models;
using EInvVatService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EInvVat.Tests;

/// <summary>
/// Starts the DD stand-in once, at the URL of the appSettings that ApiClient reads, gives every
/// test a fresh portal folder, and makes the MainWindow handlers' calls in their order.
/// </summary>
public abstract class Support
{
    protected const string PortalUrl = "https://ws.vat.gov.by:443/InvoicesWS/services/InvoicesPort";
    static readonly Lazy<bool> Started = new(StartStandIn);

    protected Support()
    {
        _ = Started.Value;
        var portal = Path.Combine(Path.GetTempPath(), "einvvat-portal-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("EINVVAT_PORTAL_DIR", portal);
    }

    static bool StartStandIn()
    {
        var url = ConfigurationManager.AppSettings["delaiDeloApiUrl"];
        var entry = Assembly.Load("DDApi").EntryPoint;
        new Thread(() => entry.Invoke(null, [new[] { "--urls", url, "--Logging:LogLevel:Default=Warning" }])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try
            {
                http.GetAsync(url + "/auth/check").Wait();
                return true;
            }
            catch (AggregateException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    protected static async Task<ApiClient> SignIn(string username, string organizationQuery = null)
    {
        var api = new ApiClient();
        await api.Login(username, username + "-pass");
        await api.Send2FA("246810");
        if (organizationQuery != null)
            api.SelectOrganization((await api.FindOrganizations(organizationQuery)).Single());
        return api;
    }

    /// <summary>MainWindow.InitEInvVatClient.</summary>
    protected static Connector Portal(string unp)
    {
        var portal = new Connector();
        Assert.Equal(0, portal[";UNP=" + unp, 0]);
        Assert.Equal(0, portal.get_Connect(PortalUrl));
        return portal;
    }

    protected static string Issuance(string number, string provider, string recipient, string date,
        string waybill = null, string type = "ORIGINAL", string amends = null)
    {
        var general = $"<number>{number}</number><dateTransaction>{date}</dateTransaction><documentType>{type}</documentType>"
            + (amends == null ? "" : $"<invoice>{amends}</invoice>");
        var delivery = waybill == null ? ""
            : $"<deliveryCondition><contract><documents><document><number>{waybill}</number></document></documents></contract></deliveryCondition>";
        return $"<issuance><general>{general}</general><provider><unp>{provider}</unp><name>Поставщик {provider}</name></provider>"
            + $"<recipient><unp>{recipient}</unp><name>Получатель {recipient}</name></recipient>{delivery}"
            + "<roster><totalCostVat>120.00</totalCostVat><currency>BYN</currency></roster></issuance>";
    }

    protected static EDocument Load(Connector portal, string xml)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, xml);
        var doc = portal.CreateEDoc;
        Assert.Equal(0, doc.Document[path]);
        return doc;
    }

    /// <summary>A supplier outside DD signs an invoice and sends it through the portal.</summary>
    protected static void SupplierSends(string unp, string xml)
    {
        var supplier = Portal(unp);
        var doc = Load(supplier, xml);
        Assert.Equal(0, doc.get_Sign(0));
        Assert.Equal(0, supplier.get_SendEDoc(doc));
        Assert.Equal(0, supplier.Ticket.Accepted);
    }

    /// <summary>MainWindow.DownloadButton_Click: what it uploads, and the DD answer.</summary>
    protected static async Task<(int Uploaded, string Response)> DownloadButtonClick(ApiClient api, Connector portal, DateTime from)
    {
        var list = portal.get_GetList(from.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"));
        var numbers = new HashSet<string>();
        for (var i = 0; i < list.Count; i++)
            numbers.Add(list[i, "document/number"]);
        var upload = new IncomingInvoicesUploadData();
        foreach (var record in await api.InvoicesStatusCheck(from, numbers))
        {
            if (record.Present) continue;
            var doc = portal.get_GetEDoc(record.Number);
            if (EInvVatUtils.VerifyDocumentSign(portal, doc) != 0) continue;
            upload.Files.Add(new UploadedDocument
            {
                DocumentName = record.Number,
                DocumentData = doc.get_GetData(1).Replace("\n", "").Replace("\r", ""),
                MimeType = "application/xml",
            });
        }
        return (upload.Files.Count, upload.Files.Count > 0 ? await api.UploadIncomingEInvVat(upload) : null);
    }

    /// <summary>MainWindow.ValidationSchemaNameForType.</summary>
    protected static string SchemaFor(string type) => type switch
    {
        "ORIGINAL" or "ADD_NO_REFERENCE" => "MNSATI_original.xsd",
        "FIXED" => "MNSATI_fixed.xsd",
        "ADDITIONAL" => "MNSATI_additional.xsd",
        _ => null,
    };

    /// <summary>MainWindow.UploadButton_Click: the numbers accepted by the portal, and the errors.</summary>
    protected static async Task<(List<string> Sent, string Errors)> UploadButtonClick(ApiClient api, Connector portal, List<long> selected)
    {
        var sent = new List<string>();
        var errors = "";
        using var zip = new ZipArchive(await api.DownloadOutgoingDocuments(selected), ZipArchiveMode.Read);
        var tmp = Path.GetTempFileName();
        foreach (var entry in zip.Entries)
        {
            using (var output = File.Open(tmp, FileMode.Create))
                await entry.Open().CopyToAsync(output);
            var doc = portal.CreateEDoc;
            Assert.Equal(0, doc.Document[tmp]);
            var number = doc.Document.get_GetXmlNodeValue("issuance/general/number");
            var schema = SchemaFor(doc.Document.get_GetXmlNodeValue("issuance/general/documentType"));
            if (schema == null)
                errors += $"\nФайл {entry.Name} содержит неверный тип документа";
            else if (doc.Document.get_ValidateXml("xsd\\" + schema, 0) != 0)
                errors += $"\nОшибка проверки документа: {entry.Name}, {portal.LastError}";
            else if (doc.get_Sign(0) != 0 || doc.get_SaveToFile(tmp + ".sgn.xml") != 0 || portal.get_SendEDoc(doc) != 0)
                errors += $"\n{entry.Name}: {portal.LastError}";
            else if (portal.Ticket.Accepted != 0)
                errors += $"\nДокумент {entry.Name} не принят по причине: {portal.Ticket.Message}";
            else
                sent.Add(number);
        }
        if (sent.Count > 0)
            await api.MarkSentInvoices(sent);
        return (sent, errors);
    }

    protected static async Task<List<DocumentDto>> Rows(ApiClient api, ApiEInvVatType type, string from, string to,
        bool? hasDocuments = null, int? pageSize = null, int? pageNumber = null) =>
        (await api.LoadEInvVats(DateTime.Parse(from), DateTime.Parse(to), string.Empty, type, hasDocuments, pageSize, pageNumber)).Records.ToList();
}
