/*
 * End-to-end checks of launcher rules, each driving a fresh Launcher through clicks and screen
 * text. They cover app and launcher version prompts, cancelled or failed launcher downloads,
 * executable naming, download paths, an unreachable server, an unknown token, licence replies and
 * token expiry. Most tests call PastLicence or SignIn first so the screens under test are
 * reachable.
 */
using System;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// The label is read from the first TMP_Text under OpenAppButton, so these checks depend on
    /// that child layout.
    /// </summary>
    static string OpenButtonText(Launcher l) => l.Find<Button>("OpenAppButton").GetComponentInChildren<TMP_Text>().text;

    [Fact]
    public void AppAndLauncherVersions()
    {
        using var l = new Launcher();
        l.PastLicence();
        Directory.CreateDirectory(Path.Combine(l.Apps, "Atlas"));
        File.WriteAllText(Path.Combine(l.Apps, "Atlas", "Atlas.exe"), "");
        File.WriteAllText(Path.Combine(l.Apps, "Atlas", "version.txt"), "1.1.9");
        // With version.txt at 1.1.9 the button must read "Atualizar"; after rewriting it to 1.2.0
        // and reopening the item it must read "Entrar".
        l.Do("click GeneralApps/AppItem(Clone)");
        Assert.Equal("Atualizar", OpenButtonText(l));
        File.WriteAllText(Path.Combine(l.Apps, "Atlas", "version.txt"), "1.2.0");
        // Going back and reopening the item is needed for the new version.txt to be read again.
        l.Do("click BackButton", "click GeneralApps/AppItem(Clone)");
        Assert.Equal("Entrar", OpenButtonText(l));

        l.Do("click LauncherUpdatePopup/CloseButton");
        Player.version = "2.0.0";
        l.Do("click CheckUpdateButton");
        Assert.Contains("NoLauncherUpdatePopup", l.Screen);
        // Removing "NoLauncherUpdatePopup" first keeps its substring from matching, so only a
        // separate LauncherUpdatePopup entry can fail this check.
        Assert.DoesNotContain("LauncherUpdatePopup\n", l.Screen.Replace("NoLauncherUpdatePopup", ""));
        l.Do("click NoLauncherUpdatePopup/CloseButton");
        // With Player.version set to "10.0" the update popup is expected, whereas "2.0.0" gave the
        // no-update popup.
        Player.version = "10.0";
        l.Do("click CheckUpdateButton");
        Assert.Contains("LauncherUpdatePopup", l.Screen.Replace("NoLauncherUpdatePopup", ""));
    }

    [Fact]
    public void LauncherUpdateDownloadFailsOrIsCancelled()
    {
        using var l = new Launcher();
        l.PastLicence();
        Player.Click(Player.Find("LauncherUpdatePopup/ConfirmButton"));
        Assert.Contains("LauncherDownloadPanel", l.Screen);
        Player.Click(Player.Find("CancelLauncherDownloadButton"));
        // After cancelling and 2.5 seconds of waiting, the launcher must not be quitting and the
        // download panel must be gone.
        l.Do("wait 2.5");
        Assert.False(Player.quitting);
        Assert.DoesNotContain("LauncherDownloadPanel", l.Screen);
        // Deleting the installer from the served data makes the next download fail, and Until
        // polls until the error popup appears.
        File.Delete(Path.Combine(l.serverData, "launcher", "LauncherSetup.exe"));
        l.Do("click CheckUpdateButton", "click LauncherUpdatePopup/ConfirmButton");
        l.Until(() => l.Screen.Contains("LauncherUpdateErrorPopup"));
    }

    [Fact]
    public void ExecutableNames()
    {
        using var l = new Launcher();
        // The expected names below reach Retorno only through type 2 with those subtitles, and
        // type 1 keeps the title as given.
        string Name(string title, int type, string subtitle)
        {
            SessionManager.instance.SetCurrentApp(new AppDTO { title = title, appType = type, subtitle = subtitle });
            return DeviceFileManager.instance.GetCurrentAppExecutableName();
        }
        Assert.Equal("SincopeRetorno", Name("Síncope 1", 2, "Retorno"));
        Assert.Equal("CardiologiaRetorno", Name("CARDIOLOGÍA", 2, "Seguimiento"));
        Assert.Equal("AsmaRetorno", Name("asma aguda", 2, "Follow-up visit"));
        Assert.Equal("Asma", Name("asma aguda", 2, "Primeira consulta"));
        Assert.Equal("Atlas 3D", Name("Atlas 3D", 1, "Anatomia"));
    }

    [Fact]
    public void DownloadPathsStayInsideApps()
    {
        using var l = new Launcher();
        string catalogue = Path.Combine(l.serverData, "apps.json");
        // The catalogue entry's name is rewritten to "../AtlasData", which points outside the apps
        // folder. The test expects an error popup and no AtlasData file under data.
        File.WriteAllText(catalogue, File.ReadAllText(catalogue).Replace("\"name\": \"AtlasData\"", "\"name\": \"../AtlasData\""));
        l.PastLicence();
        l.Do("click GeneralApps/AppItem(Clone)", "click OpenAppButton");
        Assert.Contains("DownloadErrorPopup", l.Screen);
        Assert.False(File.Exists(Path.Combine(l.data, "AtlasData")));
    }

    [Fact]
    public void NoAnswer()
    {
        using var l = new Launcher();
        // With the server stopped, sign-in must leave the login page showing, without a loading
        // view or an error message.
        l.server.Stop();
        l.SignIn();
        Assert.Contains("LoginPage", l.Screen);
        Assert.DoesNotContain("LoadingView", l.Screen);
        Assert.DoesNotContain("LoginErrorMessage", l.Screen);
    }

    [Fact]
    public void UnauthorizedAnswerReturnsToLogin()
    {
        using var l = new Launcher();
        l.PastLicence();
        // An unknown token is expected to send the user back to login and clear the session
        // without any POST to /auth/refresh.
        APIManager.instance.ChangeToken(new TokenDTO { idToken = "unknown", refreshToken = "r", expiresAt = "2100-01-01T00:00:00Z" });
        l.Do("click LanguageDropdown", "click Item 2: en-US");
        Assert.Contains("LoginPage", l.Screen);
        Assert.Null(SessionManager.instance.CurrentUserDto);
        Assert.DoesNotContain("POST /auth/refresh", l.server.Requests);
    }

    [Fact]
    public void LicenceRefusals()
    {
        using var l = new Launcher();
        l.SignIn();
        // The private handler is called through reflection so that raw reply bodies can be fed in
        // directly.
        var activated = typeof(LicenseManager).GetMethod("APIManager_OnLicenseActivated", BindingFlags.Instance | BindingFlags.NonPublic);
        activated.Invoke(LicenseManager.Instance, new object[] { "{\"Message\":\"ERROR_SAME_MACHINE_NAME_LICENSE\"}" });
        Assert.Contains("LoginErrorMessage | 'Já existe um dispositivo com este nome.'", l.Screen);
        activated.Invoke(LicenseManager.Instance, new object[] { "{\"Message\":\"ERROR_FIELD_VALIDATION\"}" });
        Assert.Contains("NicknameError | 'Dados inválidos.'", l.Screen);
        // A reply that is not JSON must leave the previous error message unchanged.
        activated.Invoke(LicenseManager.Instance, new object[] { "<html>" });
        Assert.Contains("LoginErrorMessage | 'Já existe um dispositivo com este nome.'", l.Screen);
        activated.Invoke(LicenseManager.Instance, new object[] { "{\"id\":\"lic-9\",\"machineIdentity\":\"m-9\"}" });
        Assert.Contains("\"id\":\"lic-9\"", PlayerPrefs.GetString("license"));
    }

    [Fact]
    public void TokenExpiry()
    {
        var token = new TokenDTO { expiresAt = "2030-01-01T10:00:00+02:00" };
        // The +02:00 offset is removed, so 10:00 local becomes 08:00 UTC.
        Assert.Equal(new DateTime(2030, 1, 1, 8, 0, 0, DateTimeKind.Utc), token.ExpiresAt());
    }
}
