// Stand-in for the DD accounting service's HTTP API: the routes that src/DDApiClient/ApiClient.cs
// calls, with the state kept in memory while it runs, seeded at start from data.json.
// Sign-in is a plain stand-in: passwords and one-time codes are compared with data.json.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

// Serves the routes from one minimal-API app whose state is a few in-memory lists, so a restart
// goes back to data.json and drops all sessions and uploads. A semaphore middleware runs one
// request at a time, so the lists are never changed concurrently. Each route under /accounting and
// /manage starts with Scope, which needs a live session confirmed by the one-time code and takes
// the organisation from the X-Organization-Uuid header, or the user's only organisation when the
// header is absent. Tokens are read from auth_token or a Bearer header, and a refresh renews both
// tokens of the same session.
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), JsonSerializerOptions.Web);
var sessions = new List<Session>();
var incoming = new List<Invoice>();
long nextIncomingId = 1001;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");
var app = builder.Build();
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try { await next(); } finally { gate.Release(); }
});

IResult Error(int status, string message) => Results.Json(new { message, status = "ERROR" }, statusCode: status);
Organization OrganizationOf(long id) => data.Organizations.First(o => o.Id == id);
object OrganizationRow(Organization o) => new { id = o.Id, uuid = o.Uuid, title = o.Title, shortTitle = o.ShortTitle, taxNumber = o.TaxNumber };
object Page<T>(List<T> all, int? pageSize, int? pageNumber) => new
{
    totalRecordsCount = all.Count,
    records = pageSize != null && pageNumber != null ? all.Skip((pageNumber.Value - 1) * pageSize.Value).Take(pageSize.Value).ToList() : all,
};

Session NewTokens(Session session)
{
    session.Token = Guid.NewGuid().ToString("N");
    session.RefreshToken = Guid.NewGuid().ToString("N");
    session.ExpiresAt = DateTime.Now.AddSeconds(data.TokenLifetime);
    session.RefreshExpiresAt = DateTime.Now.AddSeconds(data.RefreshTokenLifetime);
    return session;
}

Session SessionOf(string token) => sessions.FirstOrDefault(s => s.Token == token && s.ExpiresAt >= DateTime.Now);

Session LiveSession(HttpRequest request)
{
    string token = request.Headers["auth_token"];
    if (string.IsNullOrEmpty(token) && request.Headers.Authorization.ToString() is var bearer && bearer.StartsWith("Bearer "))
        token = bearer["Bearer ".Length..];
    return SessionOf(token);
}

// The confirmed session and the organisation the request acts for, or the answer that refuses it.
(Session, Organization, IResult) Scope(HttpRequest request, bool needsOrganization = true)
{
    var session = LiveSession(request);
    if (session is not { Confirmed: true }) return (null, null, Error(401, "Сессия не найдена или не подтверждена"));
    if (!needsOrganization) return (session, null, null);
    string uuid = request.Headers["X-Organization-Uuid"];
    var mine = session.User.Organizations.Select(OrganizationOf).ToList();
    if (string.IsNullOrEmpty(uuid))
        return mine.Count == 1 ? (session, mine[0], null) : (session, null, Error(400, "Не выбрана организация"));
    var organization = mine.FirstOrDefault(o => o.Uuid == uuid);
    return organization == null ? (session, null, Error(403, "Организация недоступна пользователю")) : (session, organization, null);
}

object InvoiceRow(Invoice i, bool outgoing) => new
{
    documentId = i.Id,
    documentNumber = i.Number,
    documentDate = i.Date,
    contractorName = outgoing ? OrganizationOf(i.ContractorId).ShortTitle : i.ContractorName,
    documentType = i.DocumentType,
    totalSum = i.TotalSum,
    currency = i.Currency,
    coupled = i.Coupled,
    properties = outgoing ? new Dictionary<string, object> { ["sent"] = i.Sent } : null,
};

XDocument IssuanceXml(Invoice i, Organization provider, Organization recipient)
{
    XElement Party(string name, Organization o) => new(name, new XElement("unp", o.TaxNumber), new XElement("name", o.ShortTitle));
    return new XDocument(new XElement("issuance",
        new XElement("general", new XElement("number", i.Number), new XElement("dateTransaction", i.Date.ToString("yyyy-MM-dd")),
            new XElement("documentType", i.DocumentType), i.Amends == null ? null : new XElement("invoice", i.Amends)),
        Party("provider", provider), Party("recipient", recipient),
        i.Waybill == null ? null : new XElement("deliveryCondition", new XElement("contract",
            new XElement("documents", new XElement("document", new XElement("number", i.Waybill))))),
        new XElement("roster", new XElement("totalCostVat", i.TotalSum.ToString(CultureInfo.InvariantCulture)), new XElement("currency", i.Currency))));
}

// Reads an uploaded issuance XML; null when it is not a readable invoice.
Invoice ReadIssuance(string base64)
{
    try
    {
        var root = XDocument.Load(new MemoryStream(Convert.FromBase64String(base64))).Root;
        string Value(string path) => path.Split('/').Aggregate(root, (e, name) => e?.Element(name))?.Value;
        if (root.Name != "issuance" || string.IsNullOrEmpty(Value("general/number"))) return null;
        return new Invoice
        {
            Number = Value("general/number"),
            Date = DateTime.Parse(Value("general/dateTransaction"), CultureInfo.InvariantCulture),
            DocumentType = Value("general/documentType"),
            ContractorName = Value("provider/name"),
            TotalSum = decimal.Parse(Value("roster/totalCostVat"), CultureInfo.InvariantCulture),
            Currency = Value("roster/currency"),
            Waybill = Value("deliveryCondition/contract/documents/document/number"),
        };
    }
    catch (Exception)
    {
        return null;
    }
}

app.MapPost("/auth/login", (LoginBody body) =>
{
    var user = data.Users.FirstOrDefault(u => u.Username == body.Username && u.Password == body.Password);
    if (user == null) return Error(401, "Неверное имя пользователя или пароль");
    var session = NewTokens(new Session { User = user, Confirmed = user.OneTimeCode == null });
    sessions.Add(session);
    var only = user.Organizations.Count == 1 ? OrganizationOf(user.Organizations[0]) : null;
    return Results.Json(new
    {
        authToken = session.Token, refreshToken = session.RefreshToken,
        expiresAt = session.ExpiresAt, refreshExpiresAt = session.RefreshExpiresAt,
        username = user.Username, fullName = user.FullName,
        organizationId = only?.Id, organizationTaxNumber = only?.TaxNumber,
        required2FA = user.OneTimeCode != null, confirmed2FA = false,
    });
});

app.MapPost("/auth/2fa", (string code, string authToken) =>
{
    var session = SessionOf(authToken);
    if (session == null || session.User.OneTimeCode != code) return Error(401, "Неверный одноразовый пароль");
    session.Confirmed = true;
    return Results.Ok();
});

app.MapPost("/auth/refresh-token", (string refreshToken) =>
{
    var session = sessions.FirstOrDefault(s => s.RefreshToken == refreshToken && s.RefreshExpiresAt >= DateTime.Now);
    if (session == null) return Error(401, "Сессия завершена");
    NewTokens(session);
    return Results.Json(new { token = session.Token, refreshToken = session.RefreshToken, expiresIn = data.TokenLifetime, refreshExpiresIn = data.RefreshTokenLifetime });
});

app.MapDelete("/auth/logout", (HttpRequest request) =>
{
    var session = LiveSession(request);
    if (session == null) return Error(401, "Сессия не найдена");
    sessions.Remove(session);
    return Results.Ok();
});

app.MapGet("/auth/check", (HttpRequest request) => Scope(request, false).Item3 ?? Results.Ok());

app.MapGet("/organizations", (HttpRequest request, string query) =>
{
    var (session, _, refused) = Scope(request, false);
    if (refused != null) return refused;
    var found = session.User.Organizations.Select(OrganizationOf)
        .Where(o => string.IsNullOrEmpty(query) || new[] { o.Title, o.ShortTitle, o.TaxNumber }.Any(t => t.Contains(query, StringComparison.OrdinalIgnoreCase)))
        .Select(OrganizationRow).ToList();
    return Results.Json(new { records = found, totalRecordsCount = found.Count });
});

app.MapGet("/accounting/reports/invoices", (HttpRequest request, DateTime from, DateTime to, string tab, bool? hasDocument, int? pageSize, int? pageNumber) =>
{
    var (_, organization, refused) = Scope(request);
    if (refused != null) return refused;
    if (tab != "OUTGOING" && tab != "INCOMING") return Error(400, "Неизвестный вид счетов-фактур: " + tab);
    var outgoing = tab == "OUTGOING";
    var rows = (outgoing ? data.OutgoingInvoices : incoming)
        .Where(i => i.OrganizationId == organization.Id && i.Date >= from.Date && i.Date <= to.Date)
        .Where(i => outgoing || hasDocument == null || i.Coupled == hasDocument)
        .OrderBy(i => i.Date).Select(i => InvoiceRow(i, outgoing)).ToList();
    return Results.Json(Page(rows, pageSize, pageNumber));
});

app.MapPost("/accounting/reports/incoming-invoice/upload", (HttpRequest request, UploadBody body) =>
{
    var (_, organization, refused) = Scope(request);
    if (refused != null) return refused;
    if (body.Files is not { Count: > 0 }) return Error(400, "Нет файлов для загрузки");
    var notStored = new List<string>();
    foreach (var file in body.Files)
    {
        var invoice = ReadIssuance(file.DocumentData);
        if (invoice == null)
            notStored.Add($"Файл {file.DocumentName}: данные не являются счётом-фактурой");
        else if (incoming.Any(i => i.OrganizationId == organization.Id && i.Number == invoice.Number))
            notStored.Add($"Счёт-фактура {invoice.Number} уже загружен");
        else
        {
            invoice.Id = nextIncomingId++;
            invoice.OrganizationId = organization.Id;
            invoice.Coupled = invoice.Waybill != null && organization.ReceivedWaybills.Contains(invoice.Waybill);
            incoming.Add(invoice);
        }
    }
    return Results.Text(string.Join("\n", notStored));
});

app.MapPost("/accounting/reports/incoming-invoice/status-check", (HttpRequest request, StatusCheckBody body) =>
{
    var (_, organization, refused) = Scope(request);
    if (refused != null) return refused;
    return Results.Json(body.Numbers.Select(number =>
    {
        var invoice = incoming.FirstOrDefault(i => i.OrganizationId == organization.Id && i.Number == number);
        return new { number, present = invoice != null, coupled = invoice?.Coupled ?? false };
    }).ToList());
});

app.MapGet("/accounting/reports/state/invoice-for-waybill/archive", (HttpRequest request, long[] invoice) =>
{
    var (_, organization, refused) = Scope(request);
    if (refused != null) return refused;
    var asked = invoice.Select(id => data.OutgoingInvoices.FirstOrDefault(i => i.Id == id && i.OrganizationId == organization.Id)).ToList();
    if (asked.Count == 0 || asked.Contains(null)) return Error(404, "Счёт-фактура не найден");
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        foreach (var i in asked)
            using (var entry = archive.CreateEntry(i.Number + ".xml").Open())
                IssuanceXml(i, organization, OrganizationOf(i.ContractorId)).Save(entry);
    return Results.File(zip.ToArray(), "application/zip", "invoices.zip");
});

app.MapPost("/accounting/reports/state/invoice-for-waybill/mark-sent", (HttpRequest request, NumbersBody body) =>
{
    var (_, organization, refused) = Scope(request);
    if (refused != null) return refused;
    var marked = body.Numbers.Select(n => data.OutgoingInvoices.FirstOrDefault(i => i.Number == n && i.OrganizationId == organization.Id)).ToList();
    if (marked.Contains(null)) return Error(400, "Неизвестный номер счёта-фактуры");
    marked.ForEach(i => i.Sent = true);
    return Results.Ok();
});

app.MapGet("/manage/data-communication/services-results", (HttpRequest request, DateTime? periodStart, DateTime? periodEnd, string resultType,
    long? organizationId, bool? notSentOnly, string recordState, int? pageSize, int? pageNumber) =>
{
    var (_, organization, refused) = Scope(request);
    if (refused != null) return refused;
    var rows = data.ServicesResults.Where(r => r.BillerId == organization.Id
            && (periodStart == null || r.Period.AddMonths(1) > periodStart) && (periodEnd == null || r.Period <= periodEnd)
            && (resultType == null || r.ResultType == resultType) && (organizationId == null || r.OrganizationId == organizationId)
            && (notSentOnly != true || !r.Sent) && (recordState != "ACTIVE" || !r.Invalid))
        .Select(r => new
        {
            id = r.Id, organization = OrganizationRow(OrganizationOf(r.OrganizationId)), resultType = r.ResultType, period = r.Period,
            discount = r.Discount, totalSum = r.TotalSum, totalSumBase = r.TotalSumBase, sent = r.Sent, invalid = r.Invalid, sendTimeDate = r.SendTimeDate,
        }).ToList();
    return Results.Json(Page(rows, pageSize, pageNumber));
});

app.MapGet("/manage/data-communication/services-results/{id}/print", (HttpContext context, long id) =>
{
    var (_, organization, refused) = Scope(context.Request);
    if (refused != null) return refused;
    var result = data.ServicesResults.FirstOrDefault(r => r.Id == id && r.BillerId == organization.Id);
    if (result == null) return Error(404, "Результат оказания услуг не найден");
    var client = OrganizationOf(result.OrganizationId);
    var text = $"Счёт за услуги № {result.Id}\nИсполнитель: {organization.Title}, УНП {organization.TaxNumber}\n"
        + $"Заказчик: {client.Title}, УНП {client.TaxNumber}\nПериод: {result.Period:MM.yyyy}, вид: {result.ResultType}\n"
        + $"Сумма: {result.TotalSumBase.ToString(CultureInfo.InvariantCulture)}, скидка: {result.Discount.ToString(CultureInfo.InvariantCulture)}, "
        + $"к оплате: {result.TotalSum.ToString(CultureInfo.InvariantCulture)}\n";
    context.Response.Headers.ContentDisposition = $"attachment; filename=services-result-{result.Id}-{result.Period:yyyy-MM}.txt";
    return Results.Bytes(Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");
});

app.MapPost("/manage/data-communication/services-results/{id}/send-signed", (HttpRequest request, long id, SignedBody body) =>
{
    var (_, organization, refused) = Scope(request);
    if (refused != null) return refused;
    var result = data.ServicesResults.FirstOrDefault(r => r.Id == id && r.BillerId == organization.Id);
    if (result == null) return Error(404, "Результат оказания услуг не найден");
    if (result.Sent) return Error(400, "Счёт уже отправлен");
    static bool IsData(string s) => !string.IsNullOrEmpty(s) && Convert.TryFromBase64String(s, new byte[s.Length], out var n) && n > 0;
    if (!IsData(body.EncodedInvoice) || !IsData(body.EncodedSignature)) return Error(400, "Счёт или подпись пусты или повреждены");
    result.Sent = true;
    result.SendTimeDate = DateTime.Now;
    return Results.Json(new { status = "OK" });
});

app.Run();

class Data
{
    public int TokenLifetime { get; set; }
    public int RefreshTokenLifetime { get; set; }
    public List<Organization> Organizations { get; set; }
    public List<User> Users { get; set; }
    public List<Invoice> OutgoingInvoices { get; set; }
    public List<ServicesResult> ServicesResults { get; set; }
}

class Organization
{
    public long Id { get; set; }
    public string Uuid { get; set; }
    public string Title { get; set; }
    public string ShortTitle { get; set; }
    public string TaxNumber { get; set; }
    public List<string> ReceivedWaybills { get; set; } = new();
}

class User
{
    public string Username { get; set; }
    public string Password { get; set; }
    public string FullName { get; set; }
    public List<long> Organizations { get; set; }
    public string OneTimeCode { get; set; }
}

class Session
{
    public User User { get; set; }
    public string Token { get; set; }
    public string RefreshToken { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime RefreshExpiresAt { get; set; }
    public bool Confirmed { get; set; }
}

// An outgoing invoice from data.json or an incoming one uploaded to an organisation.
class Invoice
{
    public long Id { get; set; }
    public long OrganizationId { get; set; }
    public long ContractorId { get; set; }
    public string ContractorName { get; set; }
    public string Number { get; set; }
    public DateTime Date { get; set; }
    public string DocumentType { get; set; }
    public string Amends { get; set; }
    public decimal TotalSum { get; set; }
    public string Currency { get; set; }
    public string Waybill { get; set; }
    public bool Sent { get; set; }
    public bool Coupled { get; set; }
}

class ServicesResult
{
    public long Id { get; set; }
    public long BillerId { get; set; }
    public long OrganizationId { get; set; }
    public string ResultType { get; set; }
    public DateTime Period { get; set; }
    public decimal Discount { get; set; }
    public decimal TotalSum { get; set; }
    public decimal TotalSumBase { get; set; }
    public bool Sent { get; set; }
    public bool Invalid { get; set; }
    public DateTime? SendTimeDate { get; set; }
}

record LoginBody(string Username, string Password);
record UploadedFile(string DocumentName, string DocumentData);
record UploadBody(List<UploadedFile> Files);
record StatusCheckBody(List<string> Numbers, DateTime Date);
record NumbersBody(List<string> Numbers);
record SignedBody(string EncodedInvoice, string EncodedSignature);
