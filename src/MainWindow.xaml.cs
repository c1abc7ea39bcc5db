/*
 * Runs a WebView2 page as the app's whole interface and answers it from WPF, with both sides
 * exchanging JSON messages through PostMessage and HandleMessageAsync. A license check starts in
 * the constructor and is awaited in one message branch. Its result either shrinks the window to
 * the compact activation layout or calls EnterMainAsync, which widens it, starts the reminder and
 * update check once, and opens files named on the command line. Each opened document gets an
 * increasing id that keys both filePaths and documents; OpenFileAsync fills the two together and
 * every removal path clears both. Page assets and document bytes are served by
 * OnWebResourceRequested, and isBusy, set through SetBusy, stops long actions from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Licensing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Resources;

namespace TraGiaVatLieu;

/// <summary>
/// Cửa sổ chính: giao diện web (WebView2) để mở file PDF giá công bố,
/// kích hoạt bản quyền và cập nhật giá vào file Excel.
/// </summary>
public partial class MainWindow : Window
{
    private const string AppOrigin = "https://app.example/";
    private const string AppTitle = "Tra giá vật liệu công bố";
    private const int UsageLimit = 10;
    private const string AuthorName = "Lê Minh Quân";

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Built once from resource patterns, case-insensitive and culture-invariant; OpenFileAsync
    /// tries this one first on a file name and uses its group 1 as the document label.
    /// </summary>
    private static readonly Regex PrimaryNamePattern = new Regex(AppResources.Cr(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Fallback pattern, tried only when the first one fails to match; its group 1 likewise becomes
    /// the label.
    /// </summary>
    private static readonly Regex SecondaryNamePattern = new Regex(AppResources.CS(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Compact size for the activation screen, full size for the main screen; ApplyLayout shrinks
    /// either to the work area.
    /// </summary>
    private static readonly Size CompactSize = new Size(400d, 640d);
    private static readonly Size FullSize = new Size(1360d, 880d);
    /// <summary>
    /// Upper bound on the server license check; past it the stored license is judged locally, so
    /// start-up is not held up by a slow network.
    /// </summary>
    private static readonly TimeSpan LicenseCheckTimeout = TimeSpan.FromSeconds(6);

    private CoreWebView2Environment webViewEnvironment;
    /// <summary>
    /// Incremented before each use, so the first id is 1; ids are never reused, so a page message
    /// carrying a removed id finds nothing in either map.
    /// </summary>
    private int fileCounter;
    /// <summary>
    /// Started in the constructor so the server check runs while WebView2 loads; HandleMessageAsync
    /// awaits the same task instead of starting a new check.
    /// </summary>
    private readonly Task<bool> licenseCheck;
    /// <summary>
    /// Guards ActivateAsync, ReleaseSeatAsync and UpdateExcelAsync against re-entry, and makes
    /// CheckForUpdatesAsync wait; change it only through SetBusy so the page stays in step.
    /// </summary>
    private bool isBusy;
    /// <summary>
    /// EnterMainAsync can run several times (start-up, activation, seat release), but the reminder
    /// and update check must start only on its first run.
    /// </summary>
    private bool featuresStarted;
    /// <summary>
    /// Set only when the server rejects the stored license with one of the revoking kinds; shown
    /// once the compact layout is applied.
    /// </summary>
    private string licenseMessage;
    /// <summary>
    /// Same keys as documents; both entries are written together after a successful read, and
    /// UpdateExcelAsync indexes filePaths by every documents key.
    /// </summary>
    private readonly Dictionary<int, string> filePaths = new Dictionary<int, string>();
    private readonly Dictionary<int, KetQuaDoc> documents = new Dictionary<int, KetQuaDoc>();

    public MainWindow()
    {
        InitializeComponent();
        // Not awaited here: the method runs synchronously up to its first await, then continues in
        // the background on the UI context.
        licenseCheck = CheckLicenseAsync();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Returns false at once if no stored key parses. Otherwise it asks the server, waiting at most
    /// LicenseCheckTimeout. A successful reply with a code replaces the stored key. A failure of
    /// one of three kinds deletes the license and returns false. Every other outcome, whether
    /// timeout, another failure kind or an exception, falls through to the local check on the
    /// stored key, so the app keeps working offline.
    /// </summary>
    private async Task<bool> CheckLicenseAsync()
    {
        if (!LicenseStore.TryParseLicense(LicenseStore.LoadLicenseKey(), out LicenseRecord record))
            return false;
        try
        {
            Task<ActivationResult> check = LicenseClient.CheckLicense(record.Payload);
            // Races the call against the timeout; if the delay wins, the server task is left
            // running and its result is ignored.
            if (await Task.WhenAny(check, Task.Delay(LicenseCheckTimeout)) == check)
            {
                ActivationResult result = await check;
                if (result.IsSucceeded && !string.IsNullOrEmpty(result.ActivationCode))
                {
                    LicenseStore.SaveLicenseKey(result.ActivationCode);
                }
                else
                {
                    string kind = result.Kind;
                    // Only these three failure kinds revoke the license; any other failure keeps
                    // the stored key and reaches the local check below.
                    if (kind == AppResources.G() || kind == AppResources.g() || kind == AppResources.I())
                    {
                        LicenseStore.DeleteLicense();
                        licenseMessage = result.Message;
                        return false;
                    }
                }
            }
        }
        catch
        {
        }
        // Reloads the key instead of reusing record because it may have just been replaced;
        // exceptions from the server call are swallowed above and also end up here.
        return LicenseStore.TryParseLicense(LicenseStore.LoadLicenseKey(), out record) && LicenseStore.IsLicenseCurrent(record);
    }

    /// <summary>
    /// Compact mode allows minimizing only and has no minimum size; full mode is resizable down to
    /// 960 by 600. The size is clamped to the work area and centred, e.g. full size in a 1920 by
    /// 1040 area gives Left 280 and Top 80, while a 1280 by 720 area gives exactly 1280 by 720 at
    /// the area's corner.
    /// </summary>
    private void ApplyLayout(bool compact)
    {
        Size size = compact ? CompactSize : FullSize;
        Rect area = SystemParameters.WorkArea;
        MinWidth = compact ? 0 : 960;
        MinHeight = compact ? 0 : 600;
        ResizeMode = compact ? ResizeMode.CanMinimize : ResizeMode.CanResize;
        Width = Math.Min(size.Width, area.Width);
        Height = Math.Min(size.Height, area.Height);
        Left = area.Left + (area.Width - Width) / 2d;
        Top = area.Top + (area.Height - Height) / 2d;
    }

    /// <summary>
    /// Activates with a typed key bound to this machine name. An empty key after trimming only
    /// shows a warning and never sets busy; a server failure shows its message. On success it
    /// stores the returned activation code, remembers the raw key only when asked, shows the
    /// expiry, then enters the main screen; the finally clears busy even on the early return.
    /// </summary>
    private async Task ActivateAsync(string key, bool remember)
    {
        if (isBusy)
            return;
        key = key.Trim();
        if (key.Length == 0)
        {
            MessageBox.Show(this, AppResources.Du(), AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SetBusy(true);
        try
        {
            ActivationResult result = await LicenseClient.ActivateWithKey(key, Environment.MachineName);
            if (!result.IsSucceeded)
            {
                MessageBox.Show(this, result.Message, AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            LicenseStore.SaveLicenseKey(result.ActivationCode);
            // Passes null when remember is false, so the value kept is not the typed key.
            LicenseStore.SaveRegistryValue(remember ? key : null);
            // The parse result is not checked; the null-conditional below covers a record left
            // null, which ends with the no-expiry text.
            LicenseStore.TryParseLicense(result.ActivationCode, out LicenseRecord record);
            DateTime? validUntil = record?.ValidUntilDate;
            string validity = validUntil.HasValue
                ? $"{AppResources.Dv()}{validUntil.Value.ToString(AppResources.Cp())}{AppResources.an()}"
                : AppResources.DV();
            MessageBox.Show(this, AppResources.DW() + validity, AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Information);
            await EnterMainAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Frees this machine's seat after a Yes to a confirmation that quotes UsageLimit. The server
    /// returns a new activation code, which replaces the stored key, and the window re-enters the
    /// main screen; featuresStarted keeps the reminder and update check from starting twice.
    /// </summary>
    private async Task ReleaseSeatAsync()
    {
        if (isBusy)
            return;
        string question = $"{AppResources.dF()}{UsageLimit}{AppResources.df()}" + AppResources.dG();
        if (MessageBox.Show(this, question, AppResources.aD(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        SetBusy(true);
        try
        {
            ActivationResult result = await LicenseClient.ReleaseSeat(Environment.MachineName);
            if (!result.IsSucceeded)
            {
                MessageBox.Show(this, result.Message, AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            LicenseStore.SaveLicenseKey(result.ActivationCode);
            LicenseStore.TryParseLicense(result.ActivationCode, out LicenseRecord record);
            DateTime? validUntil = record?.ValidUntilDate;
            string validity = validUntil.HasValue
                ? $"{AppResources.dg()}{validUntil.Value.ToString(AppResources.Cp())}"
                : AppResources.c();
            MessageBox.Show(this, AppResources.dH() + validity + AppResources.an(), AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Information);
            await EnterMainAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Fills a price column in a chosen workbook from the open documents. It stops early when busy,
    /// when nothing is loaded, or when CapNhatGiaExcel.CoExcel is false. After the file pick it
    /// shows a numbered source list and asks for confirmation. Then it builds the price table on
    /// the UI thread and runs the workbook update on an STA worker. An error ends in a warning; on
    /// success a summary is shown and the workbook can be opened.
    /// </summary>
    private async Task UpdateExcelAsync(int sourceIndex, MauExcel template)
    {
        if (isBusy)
            return;
        if (documents.Count == 0)
        {
            MessageBox.Show(this, AppResources.DD(), AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!CapNhatGiaExcel.CoExcel)
        {
            MessageBox.Show(this, AppResources.Bj(), AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = $"{AppResources.Dd()}{template.TenHienThi}{AppResources.DE()}{template.TenSheet}{AppResources.De()}",
            Filter = AppResources.DF(),
        };
        if (!dialog.ShowDialog(this).GetValueOrDefault())
            return;
        string workbookPath = dialog.FileName;
        // Pairs each document with its path; filePaths[kv.Key] relies on both maps holding the
        // same keys, so removing from only one would throw here.
        var sources = CapNhatGiaExcel.SortSources(documents.Select(kv => (kv.Value, filePaths[kv.Key])));
        bool hasRegions = sources.Any(s => s.Item1.SoVung > 0);
        string sourceList = string.Join(AppResources.al(), sources.Select((s, i) =>
        {
            // Sources are numbered from 1 in the sorted order, e.g. three sources give 1, 2, 3;
            // when there is more than one, the first also gets an extra marker.
            string head = $"{AppResources.cY()}{i + 1}{AppResources.cy()}{Path.GetFileName(s.Item2)}";
            // An empty period gets a placeholder text instead of a blank.
            string period = s.Item1.PeriodText.Length > 0 ? AppResources.cz() + s.Item1.PeriodText : AppResources.cZ();
            DateTimeOffset? pdfDate = s.Item1.NgayPdf;
            string date = pdfDate.HasValue
                ? $"{AppResources.DA()}{pdfDate.Value.ToString(AppResources.Cp())}"
                : AppResources.c();
            return head + period + date + (sources.Count > 1 && i == 0 ? AppResources.Da() : AppResources.c());
        }));
        // The chosen source index is mentioned, shifted to 1-based, only when some document
        // reports regions (SoVung above zero).
        string regionNote = hasRegions
            ? $"{AppResources.DL()}{sourceIndex + 1}{AppResources.bB()}"
            : AppResources.c();
        string confirm = string.Concat(
            $"{AppResources.Df()}{Path.GetFileName(workbookPath)}{AppResources.DG()}{template.TenHienThi}{AppResources.Dg()}{AppResources.DH()}{template.TenSheet}{AppResources.Dh()}{template.TenCotMoi}{AppResources.DI()}{template.TenCotNguon}{AppResources.Di()}",
            AppResources.DJ(),
            sources.Count > 1 ? AppResources.DK() : AppResources.Dj(),
            $"{AppResources.Dk()}{regionNote}{AppResources.Dl()}{sourceList}{AppResources.DM()}",
            AppResources.Dm());
        if (MessageBox.Show(this, confirm, AppResources.aD(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        SetBusy(true);
        // Sent after SetBusy so the page learns of the work before the blocking update starts.
        PostMessage(new JsonObject
        {
            [AppResources.bw()] = AppResources.DN(),
            [AppResources.Dn()] = AppResources.DO(),
        });
        KetQuaCapNhat result;
        try
        {
            // The table is built here on the UI thread; only UpdatePriceWorkbook goes to the
            // worker thread, and its exception is rethrown by the await into the catch below.
            BangTra table = CapNhatGiaExcel.BuildPriceTable(sources, sourceIndex);
            result = await RunOnWorkerThread(() => CapNhatGiaExcel.UpdatePriceWorkbook(workbookPath, table, template));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppResources.Do() + ex.Message, AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        finally
        {
            // Runs before the catch's return and before the summary, so busy is cleared on both
            // paths before any dialog waits on the user.
            SetBusy(false);
        }
        // At most 15 rows with several prices are listed; e.g. 20 such rows show the count, the
        // first 15 and a trailing note, while 15 or fewer show no note.
        string multiplePrices = result.NhieuGia.Count != 0
            ? $"{AppResources.DM()}{result.NhieuGia.Count}{AppResources.DP()}"
                + string.Join(AppResources.Dp(), result.NhieuGia.Take(15))
                + (result.NhieuGia.Count > 15 ? AppResources.DQ() : AppResources.c())
            : AppResources.c();
        string summary = $"{AppResources.Dq()}{result.TenSheet}{AppResources.DR()}{result.Cot}{AppResources.Dr()}{template.TenCotMoi}{AppResources.n()}";
        string columnNote = result.CotMoi ? AppResources.Ds() : AppResources.DS();
        string sourceNote = $"{AppResources.DT()}{result.CotNguon}{AppResources.Dr()}{template.TenCotNguon}{AppResources.n()}";
        string counts = $"{AppResources.Dl()}{result.SoDongCoGia}{AppResources.cP()}{result.SoDongCoTen}{AppResources.Dt()}{multiplePrices}{AppResources.DU()}";
        // Yes opens the updated workbook through the shell.
        if (MessageBox.Show(this, summary + columnNote + sourceNote + counts, AppResources.aD(), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            OpenPath(workbookPath);
    }

    /// <summary>
    /// Runs work on a new single-threaded-apartment thread, as Excel automation wants, and hands
    /// back its result, or its exception to the awaiting caller.
    /// </summary>
    private static Task<T> RunOnWorkerThread<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps awaiting code from resuming inline on the worker
        // thread when the result is set.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private void ShowInfo()
    {
        string intro = AppResources.bU();
        string limit = $"{AppResources.bu()}{UsageLimit}{AppResources.bV()}";
        MessageBox.Show(this, intro + limit + AppResources.bv(), AppResources.bW(), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The flag is set before the page is told, so a message arriving meanwhile already sees the
    /// new state; the same value goes to the page.
    /// </summary>
    private void SetBusy(bool busy)
    {
        isBusy = busy;
        PostMessage(new JsonObject
        {
            [AppResources.bw()] = AppResources.bX(),
            [AppResources.bX()] = busy,
        });
    }

    /// <summary>
    /// Switches to the full layout and tells the page. On each call it reopens existing
    /// command-line files, deduplicated without regard to case; OpenFilesAsync replaces earlier
    /// entries for the same path, so a second call reloads them under new ids.
    /// </summary>
    private async Task EnterMainAsync()
    {
        ApplyLayout(false);
        PostMessage(new JsonObject { [AppResources.bw()] = AppResources.dv() });
        if (!featuresStarted)
        {
            featuresStarted = true;
            LicenseReminder.StartReminder(AppResources.aD());
            // Fire-and-forget: the task is discarded, which is why CheckForUpdatesAsync catches
            // every exception itself.
            _ = CheckForUpdatesAsync();
        }
        await OpenFilesAsync(GetCommandLineFiles().Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Asks for a newer release and offers it in a dialog, then runs the install dialog with the
    /// running executable's path. It polls isBusy every second so the offer never interrupts a
    /// workbook update or activation, and gives up if the window has since closed or been hidden;
    /// any failure is dropped silently.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            BanPhatHanh release = await CapNhatPhanMem.CheckForUpdateAsync(null, default(CancellationToken));
            if (release == null)
                return;
            string exePath = Environment.ProcessPath;
            if (exePath == null)
                return;
            while (isBusy)
                await Task.Delay(1000);
            if (!IsLoaded || !IsVisible)
                return;
            if (!new MoiCapNhatWindow(release) { Owner = this }.ShowDialog().GetValueOrDefault())
                return;
            new TienTrinhCapNhatWindow(release, exePath) { Owner = this }.ShowDialog();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Creates the WebView2 environment with a per-user data folder under LocalApplicationData. A
    /// missing runtime offers to open a resource path and then closes the window, as does any other
    /// start-up error. Otherwise it locks down browser features, registers the resource filter and
    /// the event handlers, and only then navigates, so the first request is already served by
    /// OnWebResourceRequested.
    /// </summary>
    private async Task InitializeWebViewAsync()
    {
        try
        {
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppResources.dh(), AppResources.dI(), AppResources.aC());
            webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
            await webView.EnsureCoreWebView2Async(webViewEnvironment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (MessageBox.Show(this, AppResources.di(), AppResources.aD(), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                OpenPath(AppResources.dJ());
            Close();
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppResources.dj() + ex.Message, AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }
        CoreWebView2 core = webView.CoreWebView2;
        webView.DefaultBackgroundColor = System.Drawing.Color.White;
        CoreWebView2Settings settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        // Requests matching this filter, of every resource kind, are answered by
        // OnWebResourceRequested instead of the network.
        core.AddWebResourceRequestedFilter(AppResources.dK(), CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnWebResourceRequested;
        core.WebMessageReceived += OnWebMessageReceived;
        core.NavigationStarting += OnNavigationStarting;
        core.NewWindowRequested += OnNewWindowRequested;
        core.NavigationCompleted += OnNavigationCompleted;
        core.Navigate(AppResources.dk());
    }

    /// <summary>
    /// Serves filtered requests. The URL path is unescaped and stripped of its leading slash, and
    /// an empty path becomes a default page. A path matching the document pattern streams the file
    /// whose id is group 1, or returns 404. Any other path is looked up as an embedded resource,
    /// first with '/' and then with '\\' separators, and gets a content type chosen by its
    /// extension, with a fallback for unknown ones.
    /// </summary>
    private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Requests can arrive only after the environment exists, but the guard avoids calling a
        // null environment.
        if (webViewEnvironment == null)
            return;
        string path = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
        if (path.Length == 0)
            path = AppResources.bx();
        Match match = Regex.Match(path, AppResources.bY());
        if (match.Success)
        {
            if (filePaths.TryGetValue(int.Parse(match.Groups[1].Value), out string filePath) && File.Exists(filePath))
            {
                // FileShare.ReadWrite lets a document that another program holds open still be
                // read.
                var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                e.Response = webViewEnvironment.CreateWebResourceResponse(fileStream, 200, AppResources.by(), AppResources.bZ());
                return;
            }
            e.Response = webViewEnvironment.CreateWebResourceResponse(null, 404, AppResources.bz(), AppResources.c());
            return;
        }
        Assembly assembly = typeof(MainWindow).Assembly;
        Stream resource = assembly.GetManifestResourceStream(AppResources.CA() + path)
            ?? assembly.GetManifestResourceStream(AppResources.CA() + path.Replace('/', '\\'));
        if (resource == null)
        {
            e.Response = webViewEnvironment.CreateWebResourceResponse(null, 404, AppResources.bz(), AppResources.c());
            return;
        }
        string extension = Path.GetExtension(path).ToLowerInvariant();
        string contentType;
        // Extensions were lowered first, so a file ending in upper case gets the same type as
        // lower case.
        if (extension == AppResources.Ca())
            contentType = AppResources.CD();
        else if (extension == AppResources.CB())
            contentType = AppResources.Cd();
        else if (extension == AppResources.Cb())
            contentType = AppResources.CE();
        else if (extension == AppResources.CC())
            contentType = AppResources.Ce();
        else if (extension == AppResources.Cc())
            contentType = AppResources.CF();
        else
            contentType = AppResources.Cf();
        e.Response = webViewEnvironment.CreateWebResourceResponse(resource, 200, AppResources.by(), AppResources.CG() + contentType + AppResources.Cg());
    }

    /// <summary>
    /// Messages are dropped silently while CoreWebView2 is still null, i.e. before
    /// InitializeWebViewAsync succeeds.
    /// </summary>
    private void PostMessage(JsonObject message)
    {
        webView.CoreWebView2?.PostWebMessageAsJson(message.ToJsonString(JsonOptions));
    }

    /// <summary>
    /// Parses a page message and dispatches on its type value. Text that is not JSON is ignored.
    /// Any exception inside a branch becomes an error box, so it cannot escape the async void event
    /// handler.
    /// </summary>
    private async Task HandleMessageAsync(CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonNode message;
        try
        {
            message = JsonNode.Parse(e.WebMessageAsJson);
        }
        catch (JsonException)
        {
            return;
        }
        string type = (message as JsonObject)?[AppResources.bw()]?.GetValue<string>() ?? AppResources.c();
        try
        {
            if (type == AppResources.dl())
            {
                // May wait up to the license timeout when the page asks early; the reply carries
                // the version, a flag that is the negation of licensed, the machine name, and the
                // remembered key only when unlicensed.
                bool licensed = await licenseCheck;
                PostMessage(new JsonObject
                {
                    [AppResources.bw()] = AppResources.dQ(),
                    [AppResources.Ch()] = GetVersionText(),
                    [AppResources.dN()] = !licensed,
                    [AppResources.dq()] = Environment.MachineName,
                    [AppResources.dR()] = licensed ? AppResources.c() : LicenseStore.ReadRegistryValue(),
                });
                if (licensed)
                {
                    await EnterMainAsync();
                }
                else
                {
                    ApplyLayout(true);
                    string notice = licenseMessage;
                    if (notice != null && notice.Length > 0)
                        MessageBox.Show(this, notice, AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else if (type == AppResources.dN())
            {
                // The remember flag defaults to true when the page omits it.
                await ActivateAsync(message[AppResources.dr()]?.GetValue<string>() ?? AppResources.c(),
                    message[AppResources.dS()]?.GetValue<bool>() ?? true);
            }
            else if (type == AppResources.dM())
            {
                await ReleaseSeatAsync();
            }
            else if (type == AppResources.dP())
            {
                // Source index 0 and a null template name are passed when the page leaves them
                // out; GetTemplate decides what a null name means.
                await UpdateExcelAsync(message[AppResources.ds()]?.GetValue<int>() ?? 0,
                    CapNhatGiaExcel.GetTemplate(message[AppResources.dT()]?.GetValue<string>()));
            }
            else if (type == AppResources.dn())
            {
                ShowInfo();
            }
            else if (type == AppResources.CH())
            {
                PostMessage(BuildLicenseStatus());
            }
            else if (type == AppResources.dO())
            {
                var dialog = new OpenFileDialog
                {
                    Title = AppResources.dt(),
                    Filter = AppResources.dU(),
                    Multiselect = true,
                };
                // Starts the dialog in the folder of a path already open, if any.
                string lastPath = filePaths.Values.LastOrDefault();
                if (lastPath != null)
                    dialog.InitialDirectory = Path.GetDirectoryName(lastPath);
                if (dialog.ShowDialog(this).GetValueOrDefault())
                    await OpenFilesAsync(dialog.FileNames);
            }
            else if (type == AppResources.dm())
            {
                // Dropped files arrive as CoreWebView2File objects in AdditionalObjects, not in
                // the JSON; only paths with the accepted extension are kept, and a missing list
                // becomes empty.
                List<string> dropped = e.AdditionalObjects?
                    .OfType<CoreWebView2File>()
                    .Select(f => f.Path)
                    .Where(p => p.EndsWith(AppResources.cx(), StringComparison.OrdinalIgnoreCase))
                    .ToList() ?? new List<string>();
                await OpenFilesAsync(dropped);
            }
            else if (type == AppResources.dL())
            {
                // A missing id becomes -1; removing an absent key does nothing, so unknown ids are
                // harmless.
                int id = message[AppResources.Db()]?.GetValue<int>() ?? -1;
                filePaths.Remove(id);
                documents.Remove(id);
            }
            else if (type == AppResources.dp())
            {
                int id = message[AppResources.Db()]?.GetValue<int>() ?? -1;
                if (filePaths.TryGetValue(id, out string path) && File.Exists(path))
                    OpenPath(path);
            }
            else if (type == AppResources.@do())
            {
                int id = message[AppResources.Db()]?.GetValue<int>() ?? -1;
                // Launches a process through the shell with an argument built around the document
                // path; the file must still exist.
                if (filePaths.TryGetValue(id, out string path) && File.Exists(path))
                    Process.Start(new ProcessStartInfo(AppResources.du(), AppResources.dV() + path + AppResources.n()) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds the license panel with three states: invalid, trial (valid and the payload starts
    /// with a fixed prefix) and full. For a full license with an expiry date, a Version of zero or
    /// less picks a fixed text, else the number leads the detail; with no date a third text is
    /// used. The expiry date is added only for a valid license that has one.
    /// </summary>
    private static JsonObject BuildLicenseStatus()
    {
        var status = new JsonObject
        {
            [AppResources.bw()] = AppResources.CH(),
            [AppResources.Ch()] = AppResources.CI() + GetVersionText(),
            [AppResources.Ci()] = AppResources.CJ(),
        };
        bool valid = LicenseStore.TryParseLicense(LicenseStore.LoadLicenseKey(), out LicenseRecord record)
            && LicenseStore.IsLicenseCurrent(record);
        // Evaluating valid first means record is not dereferenced when parsing failed.
        bool trial = valid && record.Payload != null && record.Payload.StartsWith(AppResources.Cj());
        if (!valid)
        {
            status[AppResources.CK()] = AppResources.Ck();
            status[AppResources.CL()] = AppResources.Cl();
        }
        else if (trial)
        {
            status[AppResources.CK()] = AppResources.CM();
            status[AppResources.CL()] = $"{UsageLimit}{AppResources.Cm()}";
        }
        else
        {
            status[AppResources.CK()] = AppResources.CN();
            string detail;
            if (record.ValidUntilDate.HasValue)
                detail = record.Version <= 0 ? AppResources.Cn() : $"{record.Version}{AppResources.CO()}";
            else
                detail = AppResources.Co();
            status[AppResources.CL()] = detail;
        }
        if (valid && record.ValidUntilDate.HasValue)
            status[AppResources.CP()] = record.ValidUntilDate.Value.ToString(AppResources.Cp());
        return status;
    }

    /// <summary>
    /// Joins major, minor and build after a prefix, formatting minor and build with one format
    /// string; the revision is left out, and text from AppResources.c() is returned when the
    /// assembly has no version.
    /// </summary>
    private static string GetVersionText()
    {
        Version version = typeof(MainWindow).Assembly.GetName().Version;
        if (version != null)
            return $"{AppResources.CQ()}{version.Major}{AppResources.an()}{version.Minor.ToString(AppResources.bT())}{AppResources.an()}{version.Build.ToString(AppResources.bT())}";
        return AppResources.c();
    }

    private static IEnumerable<string> GetCommandLineFiles()
    {
        // Skips the first argument, the executable path, and keeps only arguments with the
        // accepted extension.
        return Environment.GetCommandLineArgs().Skip(1)
            .Where(arg => arg.EndsWith(AppResources.cx(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Opens paths one after another, awaiting each read. A path already open, matched without
    /// regard to case, is first removed from both maps and from the page, then read again under a
    /// new id; e.g. reopening the file with id 1 removes id 1 and loads it as id 2.
    /// </summary>
    private async Task OpenFilesAsync(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            var existing = filePaths
                .Where(kv => string.Equals(kv.Value, path, StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (KeyValuePair<int, string> entry in existing)
            {
                filePaths.Remove(entry.Key);
                documents.Remove(entry.Key);
                PostMessage(new JsonObject
                {
                    [AppResources.bw()] = AppResources.dL(),
                    [AppResources.Db()] = entry.Key,
                });
            }
            await OpenFileAsync(path);
        }
    }

    /// <summary>
    /// Allocates an id, labels the file from the name patterns or falls back to a numbered label,
    /// and tells the page a load has started. The read runs on the thread pool with throttled
    /// progress. On failure the page gets an error, with a different prefix for IOException, and
    /// the id never enters either map. On success both maps are filled before the full result, rows
    /// included, is posted.
    /// </summary>
    private async Task OpenFileAsync(string path)
    {
        int id = ++fileCounter;
        string fileName = Path.GetFileName(path);
        Match primary = PrimaryNamePattern.Match(fileName);
        Match secondary = SecondaryNamePattern.Match(fileName);
        string label = primary.Success
            ? AppResources.Dx() + primary.Groups[1].Value
            : secondary.Success
                ? AppResources.DX() + secondary.Groups[1].Value
                : AppResources.Dw() + id.ToString();
        PostMessage(new JsonObject
        {
            [AppResources.bw()] = AppResources.DY(),
            [AppResources.Db()] = id,
            [AppResources.Dy()] = fileName,
            [AppResources.DZ()] = label,
        });
        int lastReported = 0;
        KetQuaDoc document;
        try
        {
            document = await Task.Run(() => BoDocCongBoGia.ReadPriceDocument(path, (done, total) =>
            {
                // Reports only after at least 10 more units or at the end; e.g. with 25 in total,
                // progress goes out at 10, 20 and 25.
                if (done - lastReported < 10 && done != total)
                    return;
                lastReported = done;
                // The callback runs on the worker thread, so the message is marshalled to the UI
                // thread, where the WebView2 may be used.
                Dispatcher.BeginInvoke(new Action(() => PostMessage(new JsonObject
                {
                    [AppResources.bw()] = AppResources.DB(),
                    [AppResources.Db()] = id,
                    [AppResources.DC()] = done,
                    [AppResources.Dc()] = total,
                })));
            }, default(CancellationToken)));
        }
        catch (Exception ex)
        {
            PostMessage(new JsonObject
            {
                [AppResources.bw()] = AppResources.Dz(),
                [AppResources.Db()] = id,
                [AppResources.Dy()] = fileName,
                [AppResources.DN()] = ex is IOException
                    ? AppResources.da() + ex.Message
                    : AppResources.dA() + ex.Message,
            });
            return;
        }
        filePaths[id] = path;
        documents[id] = document;
        PostMessage(new JsonObject
        {
            [AppResources.bw()] = AppResources.dB(),
            [AppResources.Db()] = id,
            [AppResources.Dy()] = fileName,
            [AppResources.DZ()] = label,
            [AppResources.db()] = path,
            [AppResources.dC()] = document.SoTrang,
            [AppResources.dc()] = document.SoTrangCoBang,
            [AppResources.dD()] = document.SoVung,
            [AppResources.dd()] = document.TieuDe,
            [AppResources.dE()] = document.Subtitle,
            [AppResources.de()] = JsonSerializer.SerializeToNode(document.Dong, JsonOptions),
        });
    }

    /// <summary>
    /// Opens a file or URL through the shell and turns any launch error into a warning instead of
    /// an exception.
    /// </summary>
    private void OpenPath(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppResources.Cq() + ex.Message, AppResources.aD(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Async void is needed for the event signature; InitializeWebViewAsync handles its own
    /// start-up errors by closing the window.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await InitializeWebViewAsync();
    }

    private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        await HandleMessageAsync(e);
    }

    /// <summary>
    /// Lets through navigations with the allowed prefix; every other one is cancelled, and those
    /// with the external prefix are opened through the shell instead.
    /// </summary>
    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (e.Uri.StartsWith(AppResources.Cs(), StringComparison.OrdinalIgnoreCase))
            return;
        e.Cancel = true;
        if (e.Uri.StartsWith(AppResources.CT(), StringComparison.OrdinalIgnoreCase))
            OpenPath(e.Uri);
    }

    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marked handled every time, so no popup window is created; links with the external prefix
        // open through the shell.
        e.Handled = true;
        if (e.Uri.StartsWith(AppResources.CT(), StringComparison.OrdinalIgnoreCase))
            OpenPath(e.Uri);
    }

    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Hides the loading text once any navigation ends, whether or not it succeeded.
        loadingText.Visibility = Visibility.Collapsed;
    }
}
