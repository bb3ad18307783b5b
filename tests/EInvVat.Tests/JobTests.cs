/*
 * Runs whole jobs end to end, with ApiClient calling the DD HTTP stub, the portal Connector
 * working on the folder store, and helpers inherited from Support. Several tests cross both sides:
 * a supplier's portal document is loaded into DD, checked there and signed by its recipient, or
 * outgoing DD invoices go to the portal and come back as the recipient's incoming ones. The
 * expected sums, names and flags follow from what the two stubs store and compute.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EInvVat.DDApiClient;
using EInvVat.DDApiClient.Exceptions;
using Xunit;

namespace EInvVat.Tests;

/// <summary>One test a job of MainWindow and ApiClient.</summary>
public class JobTests : Support
{
    [Fact]
    public async Task SignInAsksOneTimeCodeThenActsForTheChosenOrganization()
    {
        var api = new ApiClient();
        await api.Login("ivanov", "ivanov-pass");
        // The stub asks for the one-time code when the user has one set, and fills organizationId
        // only when the user has exactly one organisation, so the null shows that a choice is
        // still needed.
        Assert.True(api.SessionInfo.Required2FA);
        Assert.Null(api.SessionInfo.OrganizationId);

        await api.Send2FA("246810");
        Assert.True(api.SessionInfo.Confirmed2FA);

        // The stub matches the query case-insensitively against the title, short title and tax
        // number of the user's own organisations, so one match is expected.
        var found = await api.FindOrganizations("бета");
        api.SelectOrganization(Assert.Single(found));
        Assert.Equal("290000002", api.OrganizationTaxNumber);
        var rows = await Rows(api, ApiEInvVatType.OUTGOING, "2026-11-01", "2026-12-31");
        Assert.Equal(["290000002-2026-0000000201", "290000002-2026-0000000202"], rows.Select(r => r.DocumentNumber));
    }

    [Fact]
    public async Task LoadIncomingVerifiesPortalInvoicesAndUploadsNewOnesToDD()
    {
        const string number = "400000004-2026-0000000001";
        SupplierSends("400000004", Issuance(number, "400000004", "390000003", "2026-12-10"));
        var api = await SignIn("sidorov");
        var portal = Portal(api.SessionInfo.OrganizationTaxNumber);
        var from = DateTime.Now.AddMonths(-1);

        var (uploaded, response) = await DownloadButtonClick(api, portal, from);

        Assert.Equal(1, uploaded);
        // The stub's upload answers with one line per refused file, so an empty text means every
        // file was stored.
        Assert.Equal("", response);
        Assert.True((await api.InvoicesStatusCheck(from, [number])).Single().Present);
        var row = Assert.Single(await Rows(api, ApiEInvVatType.INCOMING, "2026-12-10", "2026-12-10"), r => r.DocumentNumber == number);
        // Sum and contractor come from roster/totalCostVat and provider/name of the XML the stub
        // parsed on upload.
        Assert.Equal(120.00m, row.TotalSum);
        Assert.Equal("Поставщик 400000004", row.ContractorName);
        // A second run must store nothing new, and the stub also refuses any number already stored
        // for the same organisation.
        Assert.Equal(0, (await DownloadButtonClick(api, portal, from)).Uploaded);
    }

    [Fact]
    public async Task SendOutgoingSignsValidatedInvoicesAndMarksThemSent()
    {
        var api = await SignIn("ivanov", "альфа");
        var portal = Portal(api.OrganizationTaxNumber);

        var (sent, errors) = await UploadButtonClick(api, portal, [101, 104]);

        Assert.Equal("", errors);
        Assert.Equal(["190000001-2026-0000000101", "190000001-2026-0000000104"], sent);
        var rows = await Rows(api, ApiEInvVatType.OUTGOING, "2026-11-01", "2026-12-31");
        Assert.Equal([true, false, false, true], rows.Select(r => r.IsSent));
        var recipientApi = await SignIn("petrova");
        var recipient = Portal("290000002");
        Assert.Equal(2, recipient.get_GetList("").Count);
        var from = DateTime.Now.AddMonths(-1);
        Assert.Equal((2, ""), await DownloadButtonClick(recipientApi, recipient, from));
        // The stub sets Coupled at upload when the invoice's waybill is among the receiving
        // organisation's received waybills.
        Assert.All(await recipientApi.InvoicesStatusCheck(from, sent), r => Assert.True(r.Present && r.Coupled));
    }

    [Fact]
    public async Task SignCoupledConfirmsAnInvoiceCoupledInDD()
    {
        const string number = "400000004-2026-0000000004";
        SupplierSends("400000004", Issuance(number, "400000004", "290000002", "2026-12-10", waybill: "ТН-2001"));
        var api = await SignIn("petrova");
        var portal = Portal(api.SessionInfo.OrganizationTaxNumber);
        var from = DateTime.Now.AddMonths(-1);
        await DownloadButtonClick(api, portal, from);

        var record = (await api.InvoicesStatusCheck(from, [number])).Single();
        Assert.True(record.Present && record.Coupled);
        var doc = portal.get_GetEDoc(number);
        Assert.Equal(0, EInvVatUtils.VerifyDocumentSign(portal, doc));
        // Signing under the recipient's login adds a signature named after the recipient, and
        // sending appends it to the stored document once it verifies against the stored XML.
        Assert.Equal(0, doc.get_Sign(0));
        Assert.Equal(0, portal.get_SendEDoc(doc));
        Assert.Equal(0, portal.Ticket.Accepted);

        Assert.Equal("COMPLETED", portal.get_GetList("")[0, "document/status"]);
        // A repeat send still returns 0 because the call itself worked; the refusal, already
        // signed by the recipient, shows only in Ticket.Accepted.
        Assert.Equal(0, portal.get_SendEDoc(doc));
        Assert.NotEqual(0, portal.Ticket.Accepted);
    }

    [Fact]
    public async Task SwitchOrganizationAndSearchByDatesShowOtherRows()
    {
        var api = await SignIn("ivanov", "190000001");
        var november = await Rows(api, ApiEInvVatType.OUTGOING, "2026-11-01", "2026-11-30");
        Assert.Equal(["190000001-2026-0000000101", "190000001-2026-0000000102"], november.Select(r => r.DocumentNumber));

        api.SelectOrganization((await api.FindOrganizations("Бета")).Single());
        var december = await Rows(api, ApiEInvVatType.OUTGOING, "2026-12-01", "2026-12-31");
        Assert.Equal(["290000002-2026-0000000202"], december.Select(r => r.DocumentNumber));
    }

    [Fact]
    public async Task ServicesResultsAreListedPrintedAndSentSigned()
    {
        var api = await SignIn("ivanov", "альфа");
        var november = new DateTime(2026, 11, 1);
        // The stub keeps a result when Period plus one month is after the start and Period is not
        // after the end, so November 1 to 30 takes both 501 and 502.
        var all = await api.LoadCompanyServicesResults(november, november.AddMonths(1).AddDays(-1), null, null, null, null);
        Assert.Equal([501L, 502L], all.Records.Select(r => r.Id.Value));
        var filtered = await api.LoadCompanyServicesResults(november, null, null, 3, null, null);
        Assert.Equal(502L, Assert.Single(filtered.Records).Id);

        var file = await api.LoadServicesResultInvoice(501);
        Assert.Equal("services-result-501-2026-11.txt", file.FileName);
        Assert.Contains("к оплате: 150.00", System.Text.Encoding.UTF8.GetString(file.Data));

        // The stub accepts any invoice and signature that decode from Base64 to at least one byte,
        // and refuses a second send of the same result.
        Assert.Equal("OK", await api.UploadServicesResultWithSignatureAndSend(501, file.Data, [1, 2, 3]));
        var left = await api.LoadCompanyServicesResults(november, null, null, null, null, null);
        Assert.Equal([502L], left.Records.Select(r => r.Id.Value));
    }

    [Fact]
    public async Task SessionIsRefreshedWhenItsTokenExpiresAndEndsWithLogoutOrTheRefreshToken()
    {
        var api = await SignIn("petrova");
        var first = api.SessionInfo.RefreshToken;
        var token = api.SessionInfo.AuthToken;
        api.SessionInfo.ExpiresAt = DateTime.Now.AddMinutes(-1);
        Assert.NotNull(await Rows(api, ApiEInvVatType.OUTGOING, "2026-11-01", "2026-12-31"));
        Assert.NotEqual(token, api.SessionInfo.AuthToken);
        Assert.True(api.SessionInfo.ExpiresAt > DateTime.Now);

        api.SessionInfo.ExpiresAt = DateTime.Now.AddMinutes(-1);
        // The stub replaced this refresh token at the first refresh, so reusing it gets a 401; the
        // client then ends the session, and the next call finds none.
        api.SessionInfo.RefreshToken = first;
        var ended = await Assert.ThrowsAsync<Exception>(() => api.FindOrganizations(""));
        Assert.Equal("Session expired", ended.Message);
        await Assert.ThrowsAsync<NoSessionException>(() => api.FindOrganizations(""));

        var stale = await SignIn("petrova");
        // The stub still holds a live refresh token for this session, since only the client's
        // copies of both times were moved back, so the stub is not what ends it.
        stale.SessionInfo.ExpiresAt = stale.SessionInfo.RefreshExpiresAt = DateTime.Now.AddMinutes(-1);
        Assert.Equal("Session expired", (await Assert.ThrowsAsync<Exception>(() => stale.FindOrganizations(""))).Message);
        Assert.False(stale.IsAuthorized());

        var other = await SignIn("sidorov");
        await other.Logout();
        Assert.False(other.IsAuthorized());
        await Assert.ThrowsAsync<NoSessionException>(() => other.FindOrganizations(""));
        await Assert.ThrowsAsync<NoSessionException>(() => other.PingApi());
    }
}
