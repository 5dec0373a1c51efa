/*
 * Runs the sign-in form: a password step, an optional two-factor step and a device-approval
 * notice, all through SignIn. A successful sign-in saves the user to an encrypted session file in
 * the data folder, which the main window reads back at the next start, and then opens the overview
 * page. IsProcessing blocks overlapping requests and drives both CanLogin and the visibility of
 * the login button.
 */
using System.Text.Json;
using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.ViewModels.Base;
using Splat;

namespace Gml.Launcher.ViewModels.Pages;

public class LoginPageViewModel : PageViewModelBase
{
    private readonly IGmlClientManager _manager;

    public LoginPageViewModel(IScreen screen, IGmlClientManager? manager = null, ILocalizationService? localizationService = null)
        : base(screen, localizationService)
    {
        _manager = manager ?? Locator.Current.GetService<IGmlClientManager>()
            ?? throw new ServiceNotFoundException(typeof(IGmlClientManager));

        // The plain login sends no code (null), which SignIn treats differently from an empty one.
        LogInCommand = ReactiveCommand.CreateFromTask(() => SignIn(null));
        // The code is trimmed, so a code of only spaces becomes empty and is reported as missing.
        ConfirmTwoFactorCommand = ReactiveCommand.CreateFromTask(() => SignIn(TwoFactorCode.Trim()));
        // Returns from the code overlay to the password form and clears the typed code and any
        // errors.
        BackToPasswordCommand = ReactiveCommand.Create(() =>
        {
            IsTwoFactorRequired = false;
            TwoFactorCode = string.Empty;
            Errors = [];
        });
        // Reuses the base link command, so the view passes DeviceApprovalUrl as its parameter.
        OpenDeviceApprovalCommand = OpenLinkCommand;

        // Login must have non-whitespace text, Password must be non-empty (spaces count), and no
        // request may be running.
        this.WhenAnyValue(x => x.Login, x => x.Password, x => x.IsProcessing)
            .Subscribe(values => CanLogin = !string.IsNullOrWhiteSpace(values.Item1)
                                            && !string.IsNullOrEmpty(values.Item2)
                                            && !values.Item3);
        this.WhenAnyValue(x => x.IsProcessing).Subscribe(processing => ShowLoginButton = !processing);
    }

    internal static string SessionPath => Path.Combine(LauncherDiagnostics.DataDirectory, "session.dat");

    [Reactive] public string Login { get; set; } = string.Empty;
    [Reactive] public string Password { get; set; } = string.Empty;
    [Reactive] public string TwoFactorCode { get; set; } = string.Empty;
    [Reactive] public IReadOnlyList<string> Errors { get; private set; } = [];
    [Reactive] public bool CanLogin { get; private set; }
    [Reactive] public bool ShowLoginButton { get; private set; } = true;
    [Reactive] public bool IsProcessing { get; private set; }
    [Reactive] public bool IsTwoFactorRequired { get; private set; }
    [Reactive] public bool IsDeviceApprovalRequired { get; private set; }
    [Reactive] public string DeviceApprovalUrl { get; private set; } = string.Empty;

    public ICommand LogInCommand { get; }
    public ICommand ConfirmTwoFactorCommand { get; }
    public ICommand BackToPasswordCommand { get; }
    public ICommand OpenDeviceApprovalCommand { get; }

    /// <summary>
    /// Validates locally, calls the manager's Auth with the trimmed login, password, device id and
    /// optional code, and then picks one outcome. The outcome is the code overlay, an error list,
    /// or a saved session followed by the overview page.
    /// </summary>
    private async Task SignIn(string? twoFactorCode)
    {
        if (IsProcessing)
            return;

        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(Login)) missing.Add("Введите логин");
        if (string.IsNullOrEmpty(Password)) missing.Add("Введите пароль");
        // Only an empty code is reported. Null means the password step, where no code is expected.
        if (twoFactorCode is { Length: 0 }) missing.Add("Введите код двухфакторной аутентификации");
        Errors = missing;
        if (missing.Count > 0)
            return;

        IsProcessing = true;
        try
        {
            var (user, message, details) = await _manager.Auth(Login.Trim(), Password, DeviceProofTransport.DeviceId, twoFactorCode);
            var authUser = user as AuthLauncherUser;

            // Refreshed on every response, so a later reply without an approval URL hides the
            // notice again.
            IsDeviceApprovalRequired = !string.IsNullOrEmpty(authUser?.DeviceApprovalUrl);
            DeviceApprovalUrl = authUser?.DeviceApprovalUrl ?? string.Empty;
            // Switches to the overlay only the first time the server asks. A repeat demand while
            // the overlay is open falls through to the error path below.
            if (authUser is { TwoFactorRequired: true } && !IsTwoFactorRequired)
            {
                // Asking for the code is not an error: the overlay says what to do.
                IsTwoFactorRequired = true;
                Errors = [];
                return;
            }

            if (!user.IsAuth)
            {
                // The approval button sits on the password form, under the code overlay; the used
                // code is spent, so the next overlay starts empty.
                if (IsDeviceApprovalRequired)
                {
                    IsTwoFactorRequired = false;
                    TwoFactorCode = string.Empty;
                }
                // The message comes first, then the details with duplicates of it left out. With
                // message "A" and details ["A","B"], the list is ["A","B"].
                Errors = [message, .. details.Where(detail => detail != message)];
                return;
            }

            // Saved before navigation, so the session file exists once the overview page opens.
            await SaveSession(user);
            LauncherActivity.Record("Вход", user.Name);
            IsTwoFactorRequired = false;
            ((MainWindowViewModel)HostScreen).Open(user);
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.WriteException(exception);
            // Any exception, including a network failure, is logged with its stack trace and shown
            // as one generic message.
            Errors = ["Сервер авторизации недоступен. Попробуйте позже."];
        }
        finally
        {
            // Always reset, so the form unlocks after every success, failure or exception.
            IsProcessing = false;
        }
    }

    private static async Task SaveSession(ILauncherUser user)
    {
        Directory.CreateDirectory(LauncherDiagnostics.DataDirectory);
        // Serialized by runtime type, so properties of the concrete user class are kept for the
        // main window to read back as AuthLauncherUser.
        var json = JsonSerializer.Serialize(user, user.GetType());
        await File.WriteAllTextAsync(SessionPath, SessionProtection.Protect(json));
    }
}
