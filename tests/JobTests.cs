/*
 * Drives the launcher end to end through a Launcher harness, one per test, which the using
 * declaration disposes when the test ends. Each test sends scripted commands through Do, such as
 * click, type, key, drag, wait and focus. It then reads back the text screen, PlayerPrefs, files
 * under the apps and data folders and the fake server's request log. SignIn and PastLicence bring
 * the launcher to a sign-in result or to the app catalogue, and Until is used where a download or
 * launch finishes later. Stop followed by Start restarts the launcher over the same stored state,
 * which is how the tests check what persists between sessions.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class JobTests
{
    /// <summary>
    /// Checks the first screen and the setup it needs: a borderless 1280x720 window, the version
    /// label, the apps folder and the token file. A restart must leave the stored uuid unchanged.
    /// </summary>
    [Fact]
    public void StartUp()
    {
        using var l = new Launcher();
        string screen = l.Screen;
        Assert.Contains("window 1280x720 at 0,0, borderless", screen);
        Assert.Contains("VersionLabel | 'v1.0.0'", screen);
        Assert.Contains("LoginPage", screen);
        Assert.True(Directory.Exists(l.Apps));
        Assert.True(File.Exists(Path.Combine(l.data, "Token", "token.txt")));
        string uuid = PlayerPrefs.GetString("uuid");
        Assert.NotEmpty(uuid);
        l.Stop();
        l.Start();
        Assert.Equal(uuid, PlayerPrefs.GetString("uuid"));
    }

    [Fact]
    public void SignInAndLicenceCheck()
    {
        using var l = new Launcher();
        // An incomplete address leaves LoginButton disabled even though a password has been typed.
        l.Do("type EmailField ana@", "type PasswordField secret");
        Assert.False(l.Find<Button>("LoginButton").interactable);
        // KeepConnectedToggle is clicked before logging in, and after the restart below both
        // fields must come back filled in.
        l.Do("type EmailField ana@example.com", "click KeepConnectedToggle", "click LoginButton");
        Assert.Equal("u-ana", SessionManager.instance.CurrentUserDto.id);
        Assert.Contains("NicknamePage", l.Screen);
        // The pwd entry must not hold the typed password as plain text, yet after the restart the
        // field shows that text again.
        Assert.NotEqual("secret", PlayerPrefs.GetString("pwd"));
        l.Stop();
        l.Start();
        Assert.Equal("ana@example.com", l.Find<TMP_InputField>("EmailField").text);
        Assert.Equal("secret", l.Find<TMP_InputField>("PasswordField").text);
    }

    /// <summary>
    /// The welcome line, role label, both app titles and the follow-up flag all appear in
    /// Portuguese, the language used when none has been chosen.
    /// </summary>
    [Fact]
    public void AppCatalogue()
    {
        using var l = new Launcher();
        l.PastLicence();
        string screen = l.Screen;
        Assert.Contains("WelcomeText | 'Olá, Ana Souza!'", screen);
        Assert.Contains("RoleText | 'Profissional'", screen);
        Assert.Contains("'ATLAS'", screen);
        Assert.Contains("'SÍNCOPE 1'", screen);
        Assert.Contains("ReturnFlagText | 'Retorno'", screen);
    }

    [Fact]
    public void InstallAndOpenApp()
    {
        using var l = new Launcher();
        l.PastLicence();
        // GeneralApps/AppItem(Clone) is the item in the GeneralApps grid. Opening it shows the app
        // page, whose button reads Instalar while the app is not installed.
        l.Do("click GeneralApps/AppItem(Clone)");
        var button = l.Find<Button>("OpenAppButton");
        Assert.Equal("Instalar", button.GetComponentInChildren<TMP_Text>().text);
        // The first click installs the app. Until waits for the label to become Entrar, and the
        // version file on disk then holds 1.2.0.
        l.Do("click OpenAppButton");
        l.Until(() => button.GetComponentInChildren<TMP_Text>().text == "Entrar");
        Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(l.Apps, "Atlas", "version.txt")));
        // After going back and opening the same item again, the button must be interactable.
        l.Do("click BackButton", "click GeneralApps/AppItem(Clone)");
        Assert.True(button.interactable);
        // A second click launches the app: arguments.txt appears next to it and contains -userId.
        // By then the setup file must already be gone from the apps folder.
        l.Do("click OpenAppButton");
        string args = Path.Combine(l.Apps, "Atlas", "arguments.txt");
        l.Until(() => File.Exists(args));
        Assert.Contains("-userId", File.ReadAllText(args));
        Assert.False(File.Exists(Path.Combine(l.Apps, "AtlasSetup.exe")));
        // An older version on disk makes the next open install again. Two GET requests for the
        // data file in total mean that each install downloaded it once.
        File.WriteAllText(Path.Combine(l.Apps, "Atlas", "version.txt"), "1.0.0");
        l.Do("click BackButton", "click GeneralApps/AppItem(Clone)", "click OpenAppButton");
        l.Until(() => button.GetComponentInChildren<TMP_Text>().text == "Entrar");
        Assert.Equal(2, l.server.Requests.Count(r => r == "GET /files/AtlasData.bin"));
        // The case app in CaseApps uses the same page and button, which must be interactable after
        // the previous app's flow.
        l.Do("click BackButton", "click CaseApps/AppItem(Clone)");
        Assert.True(button.interactable);
        l.Do("click OpenAppButton");
        l.Until(() => button.GetComponentInChildren<TMP_Text>().text == "Entrar");
    }

    [Fact]
    public void WrongCredentialsAndServerError()
    {
        using var l = new Launcher();
        // A wrong password shows the invalid-credentials message and marks both fields. The third
        // child Image of each field is shown, and the password one is tinted #D93333FF.
        l.SignIn("ana@example.com", "wrong");
        Assert.Contains("LoginErrorMessage | 'E-mail ou senha inválidos.'", l.Screen);
        Assert.True(l.Find<InputFieldExtra>("EmailField").transform.GetChild(2).GetComponent<Image>().enabled);
        Assert.Equal("#D93333FF", l.Find<TMP_InputField>("PasswordField").transform.GetChild(2).GetComponent<Image>().color.ToString());
        // Replacing users.json with text that is not JSON makes the server fail. The default
        // sign-in must then show the generic server error rather than the credentials message.
        File.WriteAllText(Path.Combine(l.serverData, "users.json"), "broken");
        l.SignIn();
        Assert.Contains("LoginErrorMessage | 'Erro no servidor. Tente novamente mais tarde.'", l.Screen);
    }

    [Fact]
    public void LicenceCheck()
    {
        using var l = new Launcher();
        // This user has no licence on this device, so sign-in stops with the no-licence message
        // and no current user is set.
        l.SignIn("joao@example.com");
        Assert.Contains("LoginErrorMessage | 'Este dispositivo não tem licença.'", l.Screen);
        Assert.Null(SessionManager.instance.CurrentUserDto);
        // With a stored licence for machine m-1, the next sign-in calls the validate endpoint with
        // the machine and licence ids in the path. When validation fails, the stored licence key
        // must be deleted. A later default sign-in still reaches NicknamePage.
        PlayerPrefs.SetString("license", "{\"id\":\"lic-1\",\"machineIdentity\":\"m-1\"}");
        PlayerPrefs.Save();
        l.Stop();
        l.Start();
        l.SignIn("joao@example.com");
        Assert.Contains("LoginErrorMessage | 'Não foi possível validar a licença deste dispositivo.'", l.Screen);
        Assert.False(PlayerPrefs.HasKey("license"));
        Assert.Contains("POST /api/licenses/validate/m-1/lic-1", l.server.Requests);
        l.SignIn();
        Assert.Contains("NicknamePage", l.Screen);
    }

    [Fact]
    public void RegisterDevice()
    {
        using var l = new Launcher();
        l.SignIn();
        // Contour is the outline image of NicknameField, and its colour follows validation. It is
        // #D93333FF for one character or an empty field and #299E73FF for lab-1.
        var contour = l.Find<Image>("NicknameField/Contour");
        // One character is too short: the error text appears and RegisterButton is disabled.
        l.Do("type NicknameField a");
        Assert.Contains("NicknameError | 'O apelido deve ter pelo menos 2 caracteres.'", l.Screen);
        Assert.False(l.Find<Button>("RegisterButton").interactable);
        Assert.True(contour.enabled);
        Assert.Equal("#D93333FF", contour.color.ToString());
        l.Do("type NicknameField lab-1");
        Assert.Equal("#299E73FF", contour.color.ToString());
        l.Do("type NicknameField ");
        Assert.Equal("#D93333FF", contour.color.ToString());
        // Registration reaches the activate endpoint, and the server answers that the
        // institution's licence limit has been reached. No licence key may be stored afterwards.
        l.Do("type NicknameField lab-1", "click RegisterButton");
        Assert.Contains("LoginErrorMessage | 'O limite de licenças da instituição foi atingido.'", l.Screen);
        Assert.Contains("POST /api/licenses/activate", l.server.Requests);
        Assert.False(PlayerPrefs.HasKey("license"));
    }

    [Fact]
    public void AppPageShowsTheApp()
    {
        using var l = new Launcher();
        l.PastLicence();
        l.Do("click CaseApps/AppItem(Clone)");
        string screen = l.Screen;
        Assert.Contains("AppTitle | 'SÍNCOPE 1'", screen);
        Assert.Contains("AppDescription | 'Desmaio súbito em adulto jovem.'", screen);
        Assert.Contains("AppPicture | image 640x360", screen);
        Assert.Contains("ReturnFlagText | 'Retorno'", screen);
        Assert.Equal("Instalar", l.Find<Button>("OpenAppButton").GetComponentInChildren<TMP_Text>().text);
    }

    [Fact]
    public void DownloadErrorAndCancel()
    {
        using var l = new Launcher();
        l.PastLicence();
        // Moving the data file out of the server's files folder makes the download fail. After the
        // error popup, both OpenAppButton and BackButton must be usable again.
        File.Move(Path.Combine(l.serverData, "files", "AtlasData.bin"), Path.Combine(l.serverData, "AtlasData.bin"));
        l.Do("click GeneralApps/AppItem(Clone)", "click OpenAppButton");
        l.Until(() => l.Screen.Contains("DownloadErrorPopup"));
        var open = l.Find<Button>("OpenAppButton");
        var back = l.Find<Button>("BackButton");
        Assert.True(open.interactable && back.interactable);
        // With the file moved back, a new click must have created the setup file in the apps
        // folder before the cancel button is pressed.
        File.Move(Path.Combine(l.serverData, "AtlasData.bin"), Path.Combine(l.serverData, "files", "AtlasData.bin"));
        Player.Click(Player.Find("OpenAppButton"));
        Assert.True(File.Exists(Path.Combine(l.Apps, "AtlasSetup.exe")));
        // After the cancel and a 0.2 wait, there must be no files directly in the apps folder,
        // DownloadPanel must be gone and both buttons must be enabled. A fresh click then installs
        // as usual.
        Player.Click(Player.Find("CancelDownloadButton"));
        l.Do("wait 0.2");
        Assert.Empty(Directory.GetFiles(l.Apps));
        Assert.DoesNotContain("DownloadPanel", l.Screen);
        Assert.True(open.interactable && back.interactable);
        l.Do("click OpenAppButton");
        l.Until(() => open.GetComponentInChildren<TMP_Text>().text == "Entrar");
    }

    [Fact]
    public void CaseDataAndOpenCaseApp()
    {
        using var l = new Launcher();
        l.PastLicence();
        // Installing a case app puts its data under the ClinicalCase player's StreamingAssets, in
        // a folder named after the case. That folder holds case.json and a version file with the
        // catalogue's dataVersion, 1.0.
        l.Do("click CaseApps/AppItem(Clone)", "click OpenAppButton");
        var text = l.Find<Button>("OpenAppButton").GetComponentInChildren<TMP_Text>();
        l.Until(() => text.text == "Entrar");
        string data = Path.Combine(l.Apps, "ClinicalCase", "ClinicalCase_Data", "StreamingAssets", "CCData", "SincopeRetorno");
        Assert.True(File.Exists(Path.Combine(data, "case.json")));
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(data, "version.txt")));
        // Launching writes Session.txt with the case name and the language on two lines, and the
        // trailing space is part of the expected text. It also sends the app log request and
        // passes --args, -idToken and the current id token as the first three arguments, with
        // portugues among them.
        l.Do("click OpenAppButton");
        string args = Path.Combine(l.Apps, "ClinicalCase", "arguments.txt");
        l.Until(() => File.Exists(args));
        Assert.Equal("SincopeRetorno\nPortuguese_BR ", File.ReadAllText(Path.Combine(l.Apps, "ClinicalCase", "ClinicalCase_Data", "StreamingAssets", "Session.txt")));
        Assert.Contains("POST /auth/log/app", l.server.Requests);
        var lines = File.ReadAllLines(args);
        Assert.Equal(new[] { "--args", "-idToken", APIManager.instance.Token.idToken }, lines.Take(3));
        Assert.Contains("portugues", lines);
        // Raising dataVersion in the catalogue from 1.0 to 1.1 and restarting turns the button
        // into Atualizar, so newer case data counts as an update.
        string catalogue = Path.Combine(l.serverData, "apps.json");
        File.WriteAllText(catalogue, File.ReadAllText(catalogue).Replace("\"dataVersion\": \"1.0\"", "\"dataVersion\": \"1.1\""));
        l.RestartPastLicence();
        l.Do("click CaseApps/AppItem(Clone)");
        text = l.Find<Button>("OpenAppButton").GetComponentInChildren<TMP_Text>();
        Assert.Equal("Atualizar", text.text);
    }

    [Fact]
    public void TokenHandBack()
    {
        using var l = new Launcher();
        l.PastLicence();
        string json = "{\"idToken\":\"from-app\",\"refreshToken\":\"r\",\"expiresAt\":\"2030-01-01T00:00:00Z\"}";
        File.WriteAllText(Path.Combine(l.data, "Token", "token.txt"), Crypto.EncryptString(SecurityInfo.encryptKey, json));
        l.Do("focus true");
        Assert.Equal("from-app", APIManager.instance.Token.idToken);
        Assert.False(File.Exists(Path.Combine(l.data, "Token", "token.txt")));
    }

    [Fact]
    public void TokenRefreshAndExpiry()
    {
        // With tokenLifetime 1, waiting 1.2 leaves the token old enough that the request behind
        // the language change first posts to the refresh endpoint and gets a new id token.
        using var l = new Launcher(tokenLifetime: 1);
        l.PastLicence();
        string first = APIManager.instance.Token.idToken;
        l.Do("wait 1.2", "click LanguageDropdown", "click Item 1: es-ES");
        Assert.Contains("POST /auth/refresh", l.server.Requests);
        Assert.NotEqual(first, APIManager.instance.Token.idToken);
        // The server does not know this token, whether its expiry is far in the future or already
        // past. In both cases the language change must end at LoginPage with no loading view, the
        // title bar buttons still present and no current user.
        foreach (var (expiresAt, language) in new[] { ("2999-01-01T00:00:00Z", "Item 2: en-US"), ("2000-01-01T00:00:00Z", "Item 0: pt-BR") })
        {
            l.RestartPastLicence();
            APIManager.instance.ChangeToken(new TokenDTO { idToken = "unknown", refreshToken = "unknown", expiresAt = expiresAt });
            l.Do("click LanguageDropdown", "click " + language);
            string screen = l.Screen;
            Assert.Contains("LoginPage", screen);
            Assert.DoesNotContain("LoadingView", screen);
            Assert.Contains("TitleBarButtons", screen);
            Assert.Null(SessionManager.instance.CurrentUserDto);
        }
    }

    [Fact]
    public void ChangeNickname()
    {
        using var l = new Launcher();
        l.PastLicence();
        // A one-character nickname shows the length error, and Cancel makes the field
        // non-interactable again. A valid nickname reaches the nickname PUT endpoint, whose
        // failure shows the cannot-change message.
        l.Do("click EditNicknameButton", "type NicknameUpdateField a", "click SaveNicknameButton");
        Assert.Contains("NicknameUpdateError | 'O apelido deve ter pelo menos 2 caracteres.'", l.Screen);
        l.Do("click CancelNicknameButton");
        Assert.False(l.Find<TMP_InputField>("NicknameUpdateField").interactable);
        l.Do("click EditNicknameButton", "type NicknameUpdateField lab-2", "click SaveNicknameButton");
        Assert.Contains("NicknameUpdateError | 'Não foi possível alterar o apelido.'", l.Screen);
        Assert.Contains("PUT /api/licenses/nickname", l.server.Requests);
    }

    [Fact]
    public void FreeLicence()
    {
        using var l = new Launcher();
        l.PastLicence();
        l.Do("click FreeLicenseButton");
        Assert.Contains("FreeLicensePopup", l.Screen);
        l.Do("click FreeLicensePopup/ConfirmButton");
        Assert.Contains("FreeLicenseErrorPopup", l.Screen);
        Assert.Contains("PATCH /api/licenses/free/lic-1", l.server.Requests);
        Assert.True(PlayerPrefs.HasKey("license"));
    }

    [Fact]
    public void LogOut()
    {
        using var l = new Launcher();
        l.PastLicence();
        l.Do("click LogoutButton", "click LogoutPopup/ConfirmButton", "wait 0.2");
        Assert.Contains("LoginPage", l.Screen);
        Assert.Contains("POST /auth/log/logout", l.server.Requests);
        Assert.Null(SessionManager.instance.CurrentUserDto);
    }

    [Fact]
    public void LauncherUpdate()
    {
        using var l = new Launcher();
        l.PastLicence();
        Assert.Contains("LauncherUpdatePopup", l.Screen);
        l.Do("click LauncherUpdatePopup/ConfirmButton", "wait 2.5");
        Assert.True(File.Exists(Path.Combine(l.Apps, "launchersetup.ran")));
        Assert.True(Player.quitting);
    }

    [Fact]
    public void Language()
    {
        using var l = new Launcher();
        l.SignIn();
        // Changing language right after registration must show es-ES in the dropdown label, leave
        // no loading view and keep the title bar buttons.
        l.Do("type NicknameField lab-1", "click RegisterButton", "click LanguageDropdown", "click Item 1: es-ES");
        string login = l.Screen;
        Assert.Contains("Label | 'es-ES'", login);
        Assert.DoesNotContain("LoadingView", login);
        Assert.Contains("TitleBarButtons", login);
        l.PastLicence();
        // In English the welcome, app title and follow-up flag are translated. After a restart the
        // choice remains as both the selected locale code and the dropdown label.
        l.Do("click LanguageDropdown", "click Item 2: en-US");
        string screen = l.Screen;
        Assert.Contains("WelcomeText | 'Hello, Ana Souza!'", screen);
        Assert.Contains("'SYNCOPE 1'", screen);
        Assert.Contains("ReturnFlagText | 'Follow-up visit'", screen);
        l.Stop();
        l.Start();
        Assert.Equal("en-US", UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code);
        Assert.Contains("Label | 'en-US'", l.Screen);
    }

    [Fact]
    public void Window()
    {
        using var l = new Launcher();
        // FramedButton gives a framed window at the same size and position. BorderlessButton
        // switches back before the catalogue is opened.
        l.Do("click FramedButton");
        Assert.Contains("window 1280x720 at 0,0, framed", l.Screen);
        l.Do("click BorderlessButton");
        l.PastLicence();
        // Maximised at 1920x1080 the GeneralApps grid has seven columns, and restored it has four.
        // Two drags of 10,-5 move the window from 0,0 to 20,10, so a negative vertical delta
        // increases the y position.
        l.Do("click MaximizeButton");
        Assert.Contains("window 1920x1080 at 0,0, borderless, maximised", l.Screen);
        Assert.Equal(7, l.Find<GridLayoutGroup>("GeneralApps").constraintCount);
        l.Do("click RestoreButton", "drag TitleBar 10 -5", "drag TitleBar 10 -5");
        Assert.Contains("window 1280x720 at 20,10, borderless, normal", l.Screen);
        Assert.Equal(4, l.Find<GridLayoutGroup>("GeneralApps").constraintCount);
        // Minimising is reported on the screen, and the close button in TitleBarButtons makes the
        // player quit.
        l.Do("click MinimizeButton");
        Assert.Contains("minimised", l.Screen);
        l.Do("click TitleBarButtons/CloseButton");
        Assert.True(Player.quitting);
    }

    [Fact]
    public void Controls()
    {
        using var l = new Launcher();
        var email = l.Find<TMP_InputField>("EmailField");
        // Tab from EmailField moves focus to PasswordField, and the email animator's select flag
        // is false again.
        l.Do("click EmailField", "key Tab");
        Assert.True(l.Find<TMP_InputField>("PasswordField").isFocused);
        Assert.False(email.GetComponent<Animator>().GetBool("select"));
        // Password input shows asterisks until ShowPasswordToggle reveals it. With no email typed,
        // LoginButton is a disabled ButtonExtra tinted #BFBFBFFF.
        l.Do("type PasswordField abc");
        Assert.Contains("'***'", l.Screen);
        l.Do("click ShowPasswordToggle");
        Assert.Contains("'abc'", l.Screen);
        Assert.Contains("LoginButton | disabled ButtonExtra | image color #FFFFFFFF tint #BFBFBFFF", l.Screen);
        // Opening LanguageDropdown sets its animator's select flag. The es-ES item's BottomBar is
        // active, while the last item, en-US, has no BottomBar that Player.Find can reach and none
        // on the screen.
        l.Do("click LanguageDropdown");
        Assert.True(l.Find<Animator>("LanguageDropdown").GetBool("select"));
        Assert.True(Player.Find("Item 1: es-ES/BottomBar").activeSelf);
        // Replacing a newline plus six spaces with a slash joins each child line to its parent's
        // name, so the screen can be searched with a path.
        Assert.DoesNotContain("Item 2: en-US/BottomBar", l.Screen.Replace("\n      ", "/"));
        Assert.Throws<ArgumentException>(() => Player.Find("Item 2: en-US/BottomBar"));
    }

    [Fact]
    public void ProfileMenuRepairAndAppColours()
    {
        using var l = new Launcher();
        l.PastLicence();
        // ProfileToggle sets the menu animator's show flag and colours its label #299E73FF.
        l.Do("click ProfileToggle");
        Assert.True(l.Find<Animator>("ProfileMenu").GetBool("show"));
        Assert.Equal("#299E73FF", l.Find<TMP_Text>("ProfileToggle/Label").color.ToString());
        // After 0.3 the repair is running: the slider is between 0.01 and 0.9 and RepairText is
        // hidden. Cancelling resets the slider to 0 and shows RepairText in place of the slider.
        l.Do("click RepairButton", "wait 0.3");
        var slider = l.Find<Slider>("RepairSlider");
        Assert.InRange(slider.value, 0.01f, 0.9f);
        Assert.DoesNotContain("RepairText", l.Screen);
        l.Do("click RepairCancelButton", "wait 0.3");
        Assert.Equal(0, slider.value);
        Assert.Contains("RepairText", l.Screen);
        Assert.DoesNotContain("RepairSlider", l.Screen);
        // Disabling the general item directly must give it the #BFBFBFFF disabled tint while its
        // thumbnail keeps the #299E73FF tint. Taking the screen from GeneralApps onwards limits
        // the search to that grid.
        l.Find<Button>("GeneralApps/AppItem(Clone)").interactable = false;
        string item = l.Screen.Substring(l.Screen.IndexOf("GeneralApps"));
        Assert.Contains("AppItem(Clone) | disabled ButtonExtra | image color #FFFFFFFF tint #BFBFBFFF", item);
        Assert.Contains("Thumbnail | image 200x320 color #FFFFFFFF tint #299E73FF", item);
    }
}
