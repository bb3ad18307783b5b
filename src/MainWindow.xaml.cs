/*
 * Signs the user in to the ДД API, binds a Connector to the chosen organization's tax number, and
 * moves VAT invoices between the two services. Window_Loaded sets the order of steps: credentials,
 * then ApiLogin, then InitEInvVatClient, then the grid loads. The button handlers need both
 * ApiClient and EVatService to be set first. Incoming documents listed by the Connector have their
 * signatures checked and are uploaded to the API or, when coupled, signed and sent. Selected
 * outgoing documents come back from the API as a zip, and each one is validated, signed, sent and
 * marked as sent. All handlers share _fromDate/_toDate and the two document collections that feed
 * the grids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EInvVat.DDApiClient;
using EInvVat.DDApiClient.Models;
using EInvVat.DDApiClient.Exceptions;
using EInvVatService;
using System.Runtime.InteropServices;

namespace EInvVat;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until InitEInvVatClient runs with a non-empty tax number, and replaced by a new
    /// Connector on each such call; handlers that use it before then throw and show the message
    /// from their catch blocks.
    /// </summary>
    public Connector EVatService { get; set; }

    /// <summary>
    /// Maps the value read from issuance/general/documentType to a schema file in the xsd folder,
    /// and ADD_NO_REFERENCE shares the original schema. Any other value, null included, falls to
    /// the discard arm and returns null. UploadButton_Click reports a null result as a wrong
    /// document type.
    /// </summary>
    static string ValidationSchemaNameForType(string type)
    {
        return type switch
        {
            "ORIGINAL" => "MNSATI_original.xsd",
            "FIXED" => "MNSATI_fixed.xsd",
            "ADDITIONAL" => "MNSATI_additional.xsd",
            "ADD_NO_REFERENCE" => "MNSATI_original.xsd",
            _ => null,
        };
    }

    /// <summary>
    /// Passed as the second indexer argument when InitEInvVatClient opens the Connector session.
    /// </summary>
    public int LoginFlags { get; set; }
    /// <summary>
    /// Endpoint given to get_Connect, which runs only after the indexer login has returned 0.
    /// </summary>
    public string Url { get; set; } =
    "https://ws.vat.gov.by:443/InvoicesWS/services/InvoicesPort";
    public string ReadTimeout { get; set; }

    /// <summary>
    /// Search range: one month back to now on load, replaced by SearchButton_Click; _fromDate is
    /// also the lower bound for the Connector list and the API status check.
    /// </summary>
    private DateTime _fromDate;
    private DateTime _toDate;
    /// <summary>
    /// Filled by UpdateOutgoingData and bound to the outgoing grid; stays null until the first load
    /// succeeds, which UploadButton_Click and SelectAllBox_Click allow for.
    /// </summary>
    private  ICollection<DocumentDto> _outgoingDocuments;

    private void DownloadDocuments_Click(object sender, RoutedEventArgs e)
    {
        EVatService.get_GetList(string.Empty);
    }

    /// <summary>
    /// Replaced on each ApiLogin after the previous session is logged out.
    /// </summary>
    private ApiClient ApiClient { get; set; }
    private ICollection<DocumentDto> _incomingDocuments;

    /// <summary>
    /// Returns true only when login, any 2FA step and Connector initialisation all succeed.
    /// LoginException becomes false, and any other exception propagates to the caller.
    /// </summary>
    private async Task<bool> ApiLogin(string username, string password)
    {
        if (ApiClient != null)
        {
            await ApiClient.Logout();
        }

        // A new client is created before the username check, so even a failed attempt leaves a
        // fresh, unauthenticated ApiClient in place.
        ApiClient = new ApiClient();
        if (!string.IsNullOrEmpty(username))
        {
            try
            {
                await ApiClient.Login(username, password);
            }
            catch (LoginException)
            {
                return false;
            }
        }
        else
        {
            return false;
        }
        
        // When 2FA is required and the dialog is cancelled, no code is sent and the sign-in fails.
        if (ApiClient.SessionInfo.Required2FA)
        {
            TOTPCodeWindow totpWindow = new()
            {
                Owner = this
            };
            if (totpWindow.ShowDialog() == true)
            {
                string totpCode = totpWindow.TOTPCode;
                try
                {
                    await ApiClient.Send2FA(totpCode);
                }
                catch (LoginException)
                {
                    return false;
                }                
            }            
            else
            {
                return false;
            }
        }

        // A session already bound to an organization skips the selection dialog and uses its tax
        // number directly.
        if (ApiClient.SessionInfo.OrganizationId.HasValue)
        {
            return InitEInvVatClient(ApiClient.SessionInfo.OrganizationTaxNumber);
        }
        else
        {
            return await SelectOrganization();
        }
    }

    /// <summary>
    /// Загрузить в ДД входящие документы
    /// </summary>
    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // Lists Connector documents since _fromDate, asks the API which of their numbers it
        // already holds, verifies each missing one and uploads all that pass in one request.
        try
        {
            LogBox.Text += $"Документы с {_fromDate:s}\n";
            // The quoted separators keep the dashes, the T and the colons literal whatever the
            // culture, giving year-month-day, then T, then 24-hour time, with no fraction or
            // offset.
            var list = EVatService.get_GetList(_fromDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"));
            if (list == null)
            {
                LogBox.Text += "Нет документов";
                return;
            }

            LogBox.Text += $"Найдено {list.Count} документов на сервере.\n";
            IncomingInvoicesUploadData invoicesUploadData = new ();
            // Находим список номеров документов, чтобы запросить у API только их.
            HashSet<string> documentNumbers = new ();
            for (var i = 0; i < list.Count; i++)
            {
                var number = list[i, "document/number"];
                documentNumbers.Add(number);
            }
            if (documentNumbers.Count > 0)
            {
                // Вызвать InvoicesStatusCheck.Загрузить статусы по номерам документов, найденных на сервере.
                List<IncomingInvoicesStatusCheckRecord> checkResult = await ApiClient.InvoicesStatusCheck(_fromDate, documentNumbers);
                // Only records the API reports as not Present are fetched; documents it already
                // has are skipped without a log line.
                foreach (IncomingInvoicesStatusCheckRecord record in checkResult)
                {
                    EDocument doc = null;
                    if (!record.Present)
                    {
                        doc = EVatService.get_GetEDoc(record.Number);
                        if (doc != null)
                        {
                            // Result codes as this switch reads them: 0 means verified, 1 means
                            // the signature check failed, -1 is set here after an
                            // EInvVatException, and any other code is logged with LastError.
                            var verifyResult = 0;
                            try
                            {
                                verifyResult = EInvVatUtils.VerifyDocumentSign(EVatService, doc);
                            }
                            catch (EInvVatException ex)
                            {
                                LogBox.Text += ex.Message + "\n";
                                verifyResult = -1;
                            }

                            switch (verifyResult)
                            {
                                case 0x01:
                                    LogBox.Text += "Ошибка проверки ЭЦП документа № " + record.Number + ".\n";

                                    // Inside a switch, continue applies to the enclosing foreach
                                    // and moves on to the next record.
                                    continue;
                                case 0x00:
                                    string data = doc.get_GetData(1);
                                    // A document with no data is dropped silently; line breaks are
                                    // stripped from the rest before upload.
                                    if (string.IsNullOrEmpty(data)) continue;
                                    data = data.Replace("\n", "").Replace("\r", "");
                                    invoicesUploadData.Files.Add(
                                        new UploadedDocument()
                                        {
                                            DocumentName = record.Number,
                                            DocumentData = data,
                                            MimeType = "application/xml"
                                        }
                                    );
                                    break;
                                default:
                                    LogBox.Text += $"Ошибка проверки ЭЦП документа № {record.Number}, ошибка: {EVatService.LastError}.\n";
                                    break;
                            }
                        }
                        else
                        {
                            LogBox.Text += $"Ошибка получения документа №{record.Number}: {EVatService.LastError}.\n";
                        }
                    }
                }
            }

            if (invoicesUploadData.Files.Count > 0)
            {
                try
                {
                    var response = await ApiClient.UploadIncomingEInvVat(invoicesUploadData);
                    // A non-empty response is treated as server messages; an empty one is taken as
                    // success, and the file count is shown instead.
                    if (!string.IsNullOrEmpty(response))
                    {
                        _ = MessageBox.Show(response, "Сообщения.");
                    }
                    else
                    {
                        _ = MessageBox.Show(
                            $"В ДД загружено {invoicesUploadData.Files.Count:0} ЭСЧФ");
                    }
                }
                catch (Exception we)
                {
                    // Upload errors are caught here, so the incoming grid is still reloaded
                    // afterwards.
                    _ = MessageBox.Show(we.Message, "Ошибка загрузки данных в ДД.");
                }

                // UpdateIncomingData is async void, so it runs on without being awaited and
                // reports its own errors.
                UpdateIncomingData(_fromDate, _toDate);
            }
            else
            {
                _ = MessageBox.Show("Новых входящих ЭСЧФ не найдено!");
            }
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Uses the same list and status lookup as DownloadButton_Click, but acts only on records that
    /// are both Present and Coupled. It checks the existing signature, adds a signature with
    /// get_Sign(0), sends the document through the Connector and logs the ticket.
    /// </summary>
    private async void UploadCoupled_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            LogBox.Text += $"Документы с {_fromDate:s}\n";
            var list = EVatService.get_GetList(_fromDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"));
            if (list == null)
            {
                LogBox.Text += "Нет документов";
                return;
            }

            LogBox.Text += $"Найдено {list.Count} документов на сервере.\n";
            int regCount = 0;
            // Находим список номеров документов, чтобы запросить у API только их.
            HashSet<string> documentNumbers = new();
            for (var i = 0; i < list.Count; i++)
            {
                var number = list[i, "document/number"];
                documentNumbers.Add(number);
            }

            if (documentNumbers.Count > 0)
            {
                // Вызвать InvoicesStatusCheck.Загрузить статусы по номерам документов, найденных на сервере.
                List<IncomingInvoicesStatusCheckRecord> checkResult =
                    await ApiClient.InvoicesStatusCheck(_fromDate, documentNumbers);
                foreach (IncomingInvoicesStatusCheckRecord record in checkResult)
                {
                    if (record.Present && record.Coupled)
                    {
                        EDocument doc = EVatService.get_GetEDoc(record.Number);
                        if (doc != null)
                        {
                            var result = 0;
                            try
                            {
                                result = EInvVatUtils.VerifyDocumentSign(EVatService, doc);
                            }
                            catch (EInvVatException ex)
                            {
                                LogBox.Text += ex.Message + "\n";
                                result = -1;
                            }

                            switch (result)
                            {
                                case 0x01:
                                    LogBox.Text += "Ошибка проверки ЭЦП документа № " + record.Number + ".\n";

                                    continue;
                                case 0x00:
                                {
                                    // Проверка выполнена успешно, подписываем документ.
                                    result = doc.get_Sign(0);
                                    if (result == 0)
                                    {
                                        LogBox.Text += "Доумент " + record.Number + " подписан.\n";
                                        // Подпись выработана успешно, отправляем документ на портал
                                        result = EVatService.get_SendEDoc(doc);
                                        if (result == 0)
                                        {
                                            // The count rises once the send returns 0, before the
                                            // ticket is read, so a rejected ticket still counts
                                            // and still triggers the refresh.
                                            regCount++; // Учитываем отправку документов.
                                            LogBox.Text += "Доумент " + record.Number + " отправлен.\n";
                                            var ticket = EVatService.Ticket;
                                            // Accepted equal to 0 is treated as acceptance, as in
                                            // UploadButton_Click.
                                            if (ticket.Accepted == 0)
                                            {
                                                LogBox.Text += "Документ " + record.Number + " отправлен на сервер.";
                                            }
                                            else
                                            {
                                                LogBox.Text +=
                                                    $"Ответ автоматизированного сервиса: документ {record.Number} не принят по причине {ticket.Message}.\n";
                                            }
                                        }
                                        else
                                        {
                                            LogBox.Text += "Доумент " + record.Number + " не отправлен.\n";
                                            LogBox.Text += $"Ошибка отправки документа {record.Number}: {EVatService.LastError}\n";
                                        }
                                    }
                                    else
                                    {
                                        // The code is printed in hex; a result of 255 logs as
                                        // 0xff.
                                        LogBox.Text += $"Ошибка выработки подписи: {EVatService.LastError}, Код 0x{result:x}\n";
                                    }
                                }
                                break;
                                default:
                                    LogBox.Text += $"Ошибка проверки ЭЦП документа № {record.Number}, ошибка: {EVatService.LastError}.\n";
                                    break;
                            }
                        }
                        else
                        {
                            LogBox.Text += $"Ошибка получения документа №{record.Number}: {EVatService.LastError}.\n";
                        }
                    }
                }
            }

            // The incoming grid is reloaded only when at least one send returned 0.
            if (regCount > 0)
            {
                UpdateIncomingData(_fromDate, _toDate);
            }
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// async void, so callers cannot await it; any API error is shown in a message box, and a null
    /// result leaves the grid as it was.
    /// </summary>
    private async void UpdateIncomingData(DateTime fromDate, DateTime toDate)
    {
        try
        {
            var data = await ApiClient.LoadEInvVats(fromDate, toDate, string.Empty, ApiEInvVatType.INCOMING);
            if (data != null)
            {
                _incomingDocuments = data.Records;
                IncomingDocuments.ItemsSource = _incomingDocuments;
            }
        }
        // Ошибка выполнения запроса к ДД-API.
        catch (Exception ex)
        {
            _ = MessageBox.Show(ex.Message);
        }
    }
    
    /// <summary>
    /// Mirrors UpdateIncomingData for outgoing documents, with the extra false argument passed to
    /// LoadEInvVats.
    /// </summary>
    private async void UpdateOutgoingData(DateTime fromDate, DateTime toDate)
    {
        try
        {
            var data = await ApiClient.LoadEInvVats(fromDate, toDate, string.Empty, ApiEInvVatType.OUTGOING, false);
            if (data != null)
            {
                _outgoingDocuments = data.Records;
                OutgoingDocuments.ItemsSource = _outgoingDocuments;
            }
        }
        // Ошибка выполнения запроса к ДД-API.
        catch (Exception ex)
        {
            _ = MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Saved credentials are used only when both username and password are present; otherwise the
    /// login dialog is shown, and cancelling it shuts the application down. On success the grids
    /// load; on failure the saved credentials are cleared and the method runs again.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        bool needLogin = false;
        var rememberMe = false;

        var username = EInvVat.Properties.Settings.Default.Username;
        // The saved value is passed through UnprotectPassword, so both encrypted and older
        // plain-text entries give a usable password.
        var password = UnprotectPassword(EInvVat.Properties.Settings.Default.Password);

        _fromDate = DateTime.Now.AddMonths(-1);
        _toDate = DateTime.Now;
        FromDatePicker.SelectedDate = _fromDate;
        ToDatePicker.SelectedDate = _toDate;

        if ( string.IsNullOrEmpty( username ) || string.IsNullOrEmpty( password ))
        {
            needLogin = true;
        }

        if (needLogin) 
        {
            // Вход в личный кабинет Документооборот.
            LoginWindow dialog = new LoginWindow()
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                username = dialog.Username;
                password = dialog.Password;
                // rememberMe can only become true here, so credentials are saved only after they
                // were typed into the dialog.
                rememberMe = dialog.RememberMe;
            }
            else
            {
                Application.Current.Shutdown();
                return;
            }
        }

        bool loggedIn;
        try
        {
            loggedIn = await ApiLogin(username, password);
        }
        // Ошибка выполнения запроса к ДД-API: сохранённые имя и пароль не стираются.
        catch (Exception ex)
        {
            _ = MessageBox.Show(ex.Message);
            return;
        }

        if (loggedIn)
        {
            if (rememberMe)
            {
                EInvVat.Properties.Settings.Default.Username = username;
                // The password is encrypted for the current Windows user and stored as Base64, the
                // form UnprotectPassword expects.
                EInvVat.Properties.Settings.Default.Password = Convert.ToBase64String(
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
                EInvVat.Properties.Settings.Default.Save();
            }
            // InvokeAsync queues both loads on the UI dispatcher, so they start after this handler
            // returns and do not block it.
            Application.Current.Dispatcher.InvokeAsync(() => 
                UpdateIncomingData(_fromDate, _toDate)
            );
            Application.Current.Dispatcher.InvokeAsync(() => 
                UpdateOutgoingData(_fromDate, _toDate)
            );
        }
        else
        {
            // Не удалось выполнить вход. Видимо, имя пользователя и пароль неверны или остались в сохранёнными.
            EInvVat.Properties.Settings.Default.Username = string.Empty;
            EInvVat.Properties.Settings.Default.Password = string.Empty;
            EInvVat.Properties.Settings.Default.Save();
            // With the settings now empty, the re-run always shows the login dialog, so this
            // repeats until a login succeeds or the dialog is cancelled.
            Window_Loaded(sender, e);
        }

        Console.WriteLine("Window loaded");
    }

    /// <summary>
    /// The saved password is kept encrypted for the current Windows user; a value that does not
    /// decrypt is one saved in plain text before, and is used as it is.
    /// </summary>
    private static string UnprotectPassword(string saved)
    {
        try
        {
            // A value that is not valid Base64 raises FormatException, and a Base64 value that
            // does not decrypt for this user raises CryptographicException; either way the value
            // is returned unchanged.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return saved;
        }
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty picker falls back to the same default range used on load.
        _fromDate = FromDatePicker.SelectedDate ?? DateTime.Now.AddMonths(-1);
        _toDate = ToDatePicker.SelectedDate ?? DateTime.Now;

        // Both loads start without being awaited, and each updates its own grid when its request
        // completes.
        UpdateIncomingData(_fromDate, _toDate);
        UpdateOutgoingData(_fromDate, _toDate);
    }

    /// <summary>
    /// Показывает диалоговое окно для выбора организации, информацию о которой будет передавать
    /// пользователь при работе в системе. После выбора организации также производит установку
    /// служебной информации об организации во внутренние переменные подсистемы ЭСЧФ по URL.
    /// </summary>
    /// <returns>True - если организация выбрана успешно, False - организация не выбрана.</returns>
    private async Task<bool> SelectOrganization()
    {
        // Ожидаем список организаций из ДД.
        OrganizationSelector organizationSelector = new OrganizationSelector(await ApiClient.FindOrganizations(string.Empty))
        {
            Owner = this
        };

        // Cancelling, choosing nothing or a failed selection each only show a message. Every path
        // then reaches InitEInvVatClient with the tax number ApiClient currently holds, so the
        // return value follows that number, not the dialog outcome.
        if (organizationSelector.ShowDialog() == true)
        {
            OrganizationDto organization = organizationSelector.Organization;
            if (organization != null)
            {
                Console.WriteLine("Выбранная организация: " + organization.ShortTitle);
                try
                {
                    // A failure raises OrganizationNotSelectedException, which carries the id that
                    // was rejected for the log line.
                    ApiClient.SelectOrganization( organization );
                }
                catch (OrganizationNotSelectedException x)
                {
                    LogBox.Text += $"Ошибка выбора организации[id={x.OrganizationId}].\n";
                    MessageBox.Show("Организация не выбрана.", "Ошибка");
                }
            }
            else
            {
                MessageBox.Show("Организация не выбрана.", "Ошибка");
            }
        }
        else
        {
            MessageBox.Show("Организация не выбрана.", "Ошибка");
        }

        return InitEInvVatClient( ApiClient.OrganizationTaxNumber );
    }

    /// <summary>
    /// Builds the Connector parameter string from the tax number; for a tax number X it becomes
    /// ";UNP=X". Returns true only when both the indexer login and get_Connect(Url) return 0. An
    /// empty tax number shows a message and leaves EVatService as it was.
    /// </summary>
    bool InitEInvVatClient( string unp )
    {
        var uriParams = "";
        if (!string.IsNullOrEmpty(unp))
        {
            uriParams += ";UNP=" + unp;

            EVatService = new Connector();
            if (EVatService[uriParams, LoginFlags] == 0)
            {
                LogBox.Text += "Вход на портал ЭСЧФ выполнен.\n";
                if (EVatService.get_Connect(Url) != 0)
                {
                    MessageBox.Show("Ошибка авторизации в сервисе EInvVat: " + EVatService.LastError);
                    return false;
                }
            }
            // Ошибка входа в портал ЭСЧФ.
            else
            {
                LogBox.Text += "Ошибка входа на портал ЭСЧФ: " + EVatService.LastError + "\n";
                MessageBox.Show("Ошибка авторизации в сервисе EInvVat: " + EVatService.LastError);
                return false;
            }
        }
        else
        {
            MessageBox.Show("УНП организации не определён!", "Ошибка");
            return false;
        }

        return true;
    }

    private async void SwitchOrgButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // SelectOrganization shows its own messages on failure; on success both grids reload
            // for the current range.
            if (!await SelectOrganization())
            {
                MessageBox.Show("Организация не выбрана.", "Ошибка");
            }
            else
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                    UpdateIncomingData(_fromDate, _toDate)
                );
                Application.Current.Dispatcher.InvokeAsync(() =>
                    UpdateOutgoingData(_fromDate, _toDate)
                );
            }
        }
        // Ошибка выполнения запроса к ДД-API.
        catch (Exception ex)
        {
            _ = MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Sends the selected outgoing documents. The API returns them as a zip; each entry is loaded
    /// into a new EDocument, checked against the schema for its type, signed, saved, sent and its
    /// ticket read. Failures pile up in one errors string shown at the end, and accepted numbers
    /// are marked as sent through the API before the grid reloads.
    /// </summary>
    private async void UploadButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null collection (nothing loaded yet) yields null here, and the check below treats
            // it like an empty selection.
            var selected = _outgoingDocuments?.Where(od => od.Selected).Select(od => od.DocumentId).ToList();
            if (selected == null || selected.Count == 0)
            {
                _ = MessageBox.Show("Нет выбранных документов для отправки на портал.", "Ошибка");
                return;
            }

            LogBox.Text += $"{selected.Count} счетов-фактур по НДС выбрано для отправки на портал.\n";
            var documentNumbersToMarkSent = new List<string>();
            var errors = "";
            Stream s = await ApiClient.DownloadOutgoingDocuments(selected);
            using ZipArchive zipArchive = new ZipArchive(s, ZipArchiveMode.Read);
            // One temporary file is reused for every entry and deleted after the loop.
            var tmpFilePath = Path.GetTempFileName();
            foreach (var entry in zipArchive.Entries)
            {
                using Stream entryStream = entry.Open();
                // FileMode.Create truncates the file, so a shorter entry does not keep bytes left
                // over from a longer one.
                using (FileStream output = File.Open(tmpFilePath, FileMode.Create))
                {
                    await entryStream.CopyToAsync(output);
                }

                EDocument doc = EVatService.CreateEDoc;
                // The Document indexer loads the file, and 0 means it loaded.
                int result = doc.Document[tmpFilePath];
                if (result != 0)
                {
                    errors += $"\nОшибка загрузки файла: {entry.Name}, {EVatService.LastError}, (Код {result})";
                    Console.WriteLine("Ошибка загрузки файла");
                }
                else
                {
                    var docNumber = doc.Document.get_GetXmlNodeValue(@"issuance/general/number");
                    var docType = doc.Document.get_GetXmlNodeValue(@"issuance/general/documentType");
                    var schemaName = ValidationSchemaNameForType(docType);
                    if (!string.IsNullOrEmpty(schemaName))
                    {
                        // The schema path is relative, so it is resolved against the process's
                        // current directory.
                        result = doc.Document.get_ValidateXml("xsd\\" + schemaName, 0);
                        if (result != 0)
                        {
                            errors += $"\nОшибка проверки документа: {entry.Name}, {EVatService.LastError}, (Код {result})";
                            errors += "\nДокумент не соответствует требуемой схеме xsd";
                        }
                        else
                        {
                            result = doc.get_Sign(0);
                            if (result != 0)
                            {
                                errors += $"\nОшибка подписания документа: {entry.Name}, {EVatService.LastError}, (Код {result})";
                            }
                            else
                            {
                                // The signed copy is written next to the temp file and deleted
                                // after the send attempt, whether or not the send succeeded.
                                result = doc.get_SaveToFile(tmpFilePath + ".sgn.xml");
                                if (result != 0)
                                {
                                    errors += $"\nОшибка сохранения подписанного документа: {entry.Name}, {EVatService.LastError}, (Код {result})";
                                }
                                else
                                {
                                    result = EVatService.get_SendEDoc(doc);
                                    if (result != 0)
                                    {
                                        errors += $"\nОшибка отправки документа: {entry.Name}, {EVatService.LastError}, (Код {result})";
                                    }
                                    else
                                    {
                                        Console.WriteLine("Документ отправлен: " + entry.Name);
                                        var ticket = EVatService.Ticket;
                                        if (ticket.Accepted != 0)
                                        {
                                            errors += "\nДокумент " + entry.Name + " не принят по причине: "
                                                      + ticket.Message;
                                        }
                                        else
                                        {
                                            Console.WriteLine("Документ принят.");
                                            Console.WriteLine("Ответ сервера: " + ticket.Message);
                                            // Documents are marked as sent by the number read from
                                            // the XML, not by the DocumentId used to download
                                            // them.
                                            documentNumbersToMarkSent.Add(docNumber);
                                        }
                                    }

                                    File.Delete(tmpFilePath + ".sgn.xml");
                                }
                            }
                        }
                    }
                    else
                    {
                        errors += $"\nФайл {entry.Name} содержит неверный тип документа: {docType}.";
                    }
                }
            }

            File.Delete(tmpFilePath);

            if (documentNumbersToMarkSent.Count > 0)
            {
                await ApiClient.MarkSentInvoices(documentNumbersToMarkSent);
            }

            if (!string.IsNullOrEmpty(errors))
            {
                _ = MessageBox.Show(errors, "Сообщения при отправке");
            }

            UpdateOutgoingData(_fromDate, _toDate);
        }
        // Ошибка выполнения запроса к ДД-API.
        catch (Exception ex)
        {
            _ = MessageBox.Show(ex.Message);
        }
    }

    public bool IsOutgoingAllSelected { get; set; }

    /// <summary>
    /// Toggles by the stored flag, not by the current checkboxes. With three documents, one already
    /// sent, the first click selects two and sets the flag; the next click clears all three.
    /// </summary>
    private void SelectAllBox_Click(object sender, RoutedEventArgs e)
    {
        // Outgoing data has not loaded yet.
        if (_outgoingDocuments == null) return;
        var wasAllSelected = IsOutgoingAllSelected;
        foreach (var od in _outgoingDocuments)
        {
            if (!wasAllSelected)
            {
                od.Selected = !od.IsSent; // Не отмечаем галками уже отправленные документы.
            }
            else
            {
                od.Selected = false;
            }
        }

        IsOutgoingAllSelected = !wasAllSelected;

        // Redraws the rows so the changed Selected values appear in the grid.
        OutgoingDocuments.Items.Refresh();
    }

    private void SelectBox_Click(object sender, RoutedEventArgs e)
    {
        // The toggle acts on the row whose checkbox was clicked.
        if ((sender as FrameworkElement)?.DataContext is not DocumentDto document) return;
        // Flips only the clicked row; IsOutgoingAllSelected is left as it was, so the next
        // select-all click still follows the stored flag.
        document.Selected = !document.Selected;
        OutgoingDocuments.Items.Refresh();
    }
}
