using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EInvVat.DDApiClient;
using EInvVat.DDApiClient.Exceptions;
using EInvVat.DDApiClient.Models;
using Xunit;

namespace EInvVat.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests : Support
{
    [Fact]
    public async Task SignInRefusesWrongPasswordAndWrongOneTimeCode()
    {
        var api = new ApiClient();
        var wrong = await Assert.ThrowsAsync<LoginException>(() => api.Login("petrova", "nope"));
        Assert.Equal("Неверное имя пользователя или пароль", wrong.Message);

        await api.Login("ivanov", "ivanov-pass");
        await Assert.ThrowsAsync<LoginException>(() => api.Send2FA("000000"));
        Assert.False(api.SessionInfo.Confirmed2FA);
        await Assert.ThrowsAsync<ApiException>(() => api.FindOrganizations(""));
    }

    [Fact]
    public void VerifyDocumentSignRejectsUnsignedAndChangedDocumentsAndChecksTheIssuerSign()
    {
        const string number = "400000004-2026-0000000100";
        var issuer = Portal("400000004");
        var doc = Load(issuer, Issuance(number, "400000004", "290000002", "2026-12-10"));
        var unsigned = Assert.Throws<EInvVatVerifySignException>(() => EInvVatUtils.VerifyDocumentSign(issuer, doc));
        Assert.Contains(number + " не содержит ЭЦП", unsigned.Message);

        Assert.Equal(0, doc.get_Sign(0));
        Assert.Equal(0, EInvVatUtils.VerifyDocumentSign(issuer, doc));

        var twice = Load(issuer, Issuance(number, "400000004", "290000002", "2026-12-10"));
        Assert.Equal(0, twice.get_Sign(0));
        Assert.Equal(0, twice.get_Sign(0));
        var twicePath = Path.GetTempFileName();
        Assert.Equal(0, twice.get_SaveToFile(twicePath));
        var saved = File.ReadAllText(twicePath);
        const string lastDigest = "name=\"DIGEST\">";
        File.WriteAllText(twicePath, saved.Insert(saved.LastIndexOf(lastDigest) + lastDigest.Length, "0"));
        Assert.Equal(0, twice.Document[twicePath]);
        Assert.Throws<EInvVatVerifySignException>(() => EInvVatUtils.VerifyDocumentSign(issuer, twice));

        Assert.Equal(0, issuer.get_SendEDoc(doc));
        var recipient = Portal("290000002");
        var stored = recipient.get_GetEDoc(number);
        var path = Path.GetTempFileName();
        Assert.Equal(0, stored.get_SaveToFile(path));
        File.WriteAllText(path, File.ReadAllText(path).Replace("120.00", "12.00"));
        Assert.Equal(0, stored.Document[path]);
        var changed = Assert.Throws<EInvVatVerifySignException>(() => EInvVatUtils.VerifyDocumentSign(recipient, stored));
        Assert.Equal(2, changed.ErrorCode);
        Assert.Equal(recipient.LastError, changed.ServiceLastError);
    }

    [Fact]
    public void SchemasRejectAFixedInvoiceWithoutTheAmendedOneAndATypeOutsideTheSchema()
    {
        var portal = Portal("190000001");
        var original = Load(portal, Issuance("190000001-2026-0000000900", "190000001", "290000002", "2026-12-10"));
        Assert.Equal(0, original.Document.get_ValidateXml("xsd\\" + SchemaFor("ORIGINAL"), 0));

        var wrongType = Load(portal, Issuance("190000001-2026-0000000901", "190000001", "290000002", "2026-12-10", type: "FIXED"));
        Assert.NotEqual(0, wrongType.Document.get_ValidateXml("xsd\\" + SchemaFor("FIXED"), 0));
        Assert.Contains("invoice", portal.LastError);
        Assert.NotEqual(0, wrongType.Document.get_ValidateXml("xsd\\" + SchemaFor("ORIGINAL"), 0));
        Assert.Contains("documentType", portal.LastError);
    }

    [Fact]
    public async Task IncomingUploadReportsWhatItDidNotStoreAndListsWithFilterAndPaging()
    {
        var api = await SignIn("ivanov", "бета");
        string Encoded(string number, string waybill) => Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Issuance(number, "400000004", "290000002", "2026-10-0" + number[^1], waybill)));
        var upload = new IncomingInvoicesUploadData();
        foreach (var (number, waybill) in new[] { ("400000004-2026-0000000201", "ТН-2001"), ("400000004-2026-0000000202", null), ("400000004-2026-0000000203", "ТН-2002") })
            upload.Files.Add(new UploadedDocument { DocumentName = number, DocumentData = Encoded(number, waybill), MimeType = "application/xml" });
        Assert.Equal("", await api.UploadIncomingEInvVat(upload));

        upload.Files.RemoveRange(1, 2);
        upload.Files.Add(new UploadedDocument { DocumentName = "broken", DocumentData = Convert.ToBase64String(Encoding.UTF8.GetBytes("<html/>")) });
        var lines = (await api.UploadIncomingEInvVat(upload)).Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.Contains("400000004-2026-0000000201", lines[0]);
        Assert.Contains("broken", lines[1]);
        upload.Files.Clear();
        await Assert.ThrowsAsync<ApiException>(() => api.UploadIncomingEInvVat(upload));

        var coupled = await Rows(api, ApiEInvVatType.INCOMING, "2026-10-01", "2026-10-31", hasDocuments: true);
        Assert.Equal(["400000004-2026-0000000201", "400000004-2026-0000000203"], coupled.Select(r => r.DocumentNumber));
        var page = await api.LoadEInvVats(new DateTime(2026, 10, 1), new DateTime(2026, 10, 31), string.Empty, ApiEInvVatType.INCOMING, null, 2, 2);
        Assert.Equal(3, page.TotalRecordsCount);
        Assert.Equal("400000004-2026-0000000203", Assert.Single(page.Records).DocumentNumber);
    }

    [Fact]
    public async Task DDRefusesOutgoingInvoicesOfAnotherOrganization()
    {
        var api = await SignIn("petrova");
        await Assert.ThrowsAsync<ApiException>(() => api.DownloadOutgoingDocuments([101]));
        await Assert.ThrowsAsync<ApiException>(() => api.MarkSentInvoices(["190000001-2026-0000000102"]));
        Assert.DoesNotContain(await Rows(api, ApiEInvVatType.OUTGOING, "2026-11-01", "2026-12-31"), r => r.IsSent);
    }

    [Fact]
    public async Task SendSignedReturnsTheServerMessageForUnknownOrSentResults()
    {
        var api = await SignIn("petrova");
        Assert.Equal("Результат оказания услуг не найден", await api.UploadServicesResultWithSignatureAndSend(999, [1], [1]));
        Assert.Equal("Счёт уже отправлен", await api.UploadServicesResultWithSignatureAndSend(505, [1], [1]));
        Assert.Null(await api.LoadServicesResultInvoice(999));
    }
}
