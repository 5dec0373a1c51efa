/*
 * Drives the launcher's sign-in flow through its view models in a headless Avalonia session,
 * against a backend also reached through the shared Http client. Each test starts from a clean
 * state by removing the saved session file, then fills fields and runs commands with Execute. It
 * then checks the router's current page, the error list and whether the session file exists. The
 * cases cover device approval and session restore, field checks and a wrong password, two-factor
 * codes, and a saved session the backend rejects.
 */
using Avalonia.Headless.XUnit;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using static RenviRen.Tests.Session;

namespace RenviRen.Tests;

public class SignInTests
{
    /// <summary>
    /// Deleting the session file first makes the window open on the login page, which IsType then
    /// asserts; File.Delete does nothing when the file is absent.
    /// </summary>
    private static async Task<(MainWindowViewModel Window, LoginPageViewModel Login)> OpenLoginPage()
    {
        File.Delete(LoginPageViewModel.SessionPath);
        DeviceProofTransport.ConfigureDeviceId();
        var window = new MainWindowViewModel(null, null);
        return (window, Assert.IsType<LoginPageViewModel>(await window.StartPage));
    }

    [AvaloniaFact]
    public async Task New_device_is_approved_on_the_site_then_sign_in_opens_overview_and_next_start_restores_it()
    {
        // A fresh device id is a device the backend has never seen.
        File.Delete(Path.Combine(LauncherDiagnostics.DataDirectory, "device.id"));
        var (window, login) = await OpenLoginPage();
        login.Login = "steve";
        login.Password = "steve123";

        await Execute(login.LogInCommand);
        Assert.True(login.IsDeviceApprovalRequired);
        Assert.IsType<LoginPageViewModel>(window.Router.GetCurrentViewModel());

        (await Http.GetAsync(login.DeviceApprovalUrl)).EnsureSuccessStatusCode();
        await Execute(login.LogInCommand);
        var overview = Assert.IsType<OverviewPageViewModel>(window.Router.GetCurrentViewModel());
        Assert.Equal("steve", overview.User.Name);
        Assert.True(File.Exists(LoginPageViewModel.SessionPath));

        // A new window model opened while the session file is still there must go straight to
        // overview, proving the session was saved and can be reused.
        var nextStart = new MainWindowViewModel(null, null);
        Assert.IsType<OverviewPageViewModel>(await nextStart.StartPage);
    }

    [AvaloniaFact]
    public async Task Login_page_reports_empty_fields_wrong_password_and_gates_the_button()
    {
        var (window, login) = await OpenLoginPage();
        // With both fields empty CanLogin is false, yet the command still runs so the test can
        // check that both empty-field messages appear, login first.
        Assert.False(login.CanLogin);

        await Execute(login.LogInCommand);
        Assert.Equal(["Введите логин", "Введите пароль"], login.Errors);

        login.Login = "steve";
        login.Password = "wrong";
        Assert.True(login.CanLogin);
        await Execute(login.LogInCommand);
        Assert.Contains("Неверный логин или пароль", login.Errors);
        Assert.IsType<LoginPageViewModel>(window.Router.GetCurrentViewModel());
        // A failed sign-in must leave no session file behind.
        Assert.False(File.Exists(LoginPageViewModel.SessionPath));
    }

    [AvaloniaFact]
    public async Task Two_factor_user_gets_the_code_overlay_a_wrong_code_is_refused_and_the_right_one_signs_in()
    {
        var (window, login) = await OpenLoginPage();
        login.Login = "alex";
        login.Password = "alex123";

        await Execute(login.LogInCommand);
        Assert.True(login.IsTwoFactorRequired);
        Assert.Empty(login.Errors);

        await Execute(login.BackToPasswordCommand);
        Assert.False(login.IsTwoFactorRequired);

        // Signing in again after going back to the password form brings the code overlay back.
        await Execute(login.LogInCommand);
        // Picks a code sure to be wrong: if the current TOTP happens to be 000000 it uses 111111,
        // otherwise 000000.
        login.TwoFactorCode = "000000" == TotpCode("RENVIRENALEX2FA2") ? "111111" : "000000";
        await Execute(login.ConfirmTwoFactorCommand);
        Assert.Contains("Неверный код двухфакторной аутентификации", login.Errors);
        Assert.True(login.IsTwoFactorRequired);

        login.TwoFactorCode = TotpCode("RENVIRENALEX2FA2");
        await Execute(login.ConfirmTwoFactorCommand);
        // Whether this device id is already approved is not fixed, so the test handles both the
        // approval path and the direct path.
        if (login.IsDeviceApprovalRequired)
        {
            // The device check comes after the code; its button is on the password form.
            Assert.False(login.IsTwoFactorRequired);
            (await Http.GetAsync(login.DeviceApprovalUrl)).EnsureSuccessStatusCode();
            await Execute(login.LogInCommand);
            login.TwoFactorCode = TotpCode("RENVIRENALEX2FA2");
            await Execute(login.ConfirmTwoFactorCommand);
        }
        Assert.IsType<OverviewPageViewModel>(window.Router.GetCurrentViewModel());
    }

    [AvaloniaFact]
    public async Task A_saved_session_the_backend_rejects_opens_the_login_page_and_is_forgotten()
    {
        Directory.CreateDirectory(LauncherDiagnostics.DataDirectory);
        // The session is written through SessionProtection, with an expiry one day ahead so its
        // own date is still current.
        await File.WriteAllTextAsync(LoginPageViewModel.SessionPath, SessionProtection.Protect(
            $$"""{"Name":"steve","AccessToken":"{{new string('0', 64)}}","IsAuth":true,"ExpiredDate":"{{DateTime.UtcNow.AddDays(1):O}}"}"""));

        var window = new MainWindowViewModel(null, null);

        Assert.IsType<LoginPageViewModel>(await window.StartPage);
        Assert.False(File.Exists(LoginPageViewModel.SessionPath));
    }
}
