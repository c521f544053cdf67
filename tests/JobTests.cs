using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class JobTests
{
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
        l.Do("type EmailField ana@", "type PasswordField secret");
        Assert.False(l.Find<Button>("LoginButton").interactable);
        l.Do("type EmailField ana@example.com", "click KeepConnectedToggle", "click LoginButton");
        Assert.Equal("u-ana", SessionManager.instance.CurrentUserDto.id);
        Assert.Contains("NicknamePage", l.Screen);
        l.Stop();
        l.Start();
        Assert.Equal("ana@example.com", l.Find<TMP_InputField>("EmailField").text);
        Assert.Equal("secret", l.Find<TMP_InputField>("PasswordField").text);
    }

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
        l.Do("click GeneralApps/AppItem(Clone)");
        var button = l.Find<Button>("OpenAppButton");
        Assert.Equal("Instalar", button.GetComponentInChildren<TMP_Text>().text);
        l.Do("click OpenAppButton");
        l.Until(() => button.GetComponentInChildren<TMP_Text>().text == "Entrar");
        Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(l.Apps, "Atlas", "version.txt")));
        l.Do("click OpenAppButton");
        string args = Path.Combine(l.Apps, "Atlas", "arguments.txt");
        l.Until(() => File.Exists(args));
        Assert.Contains("-userId", File.ReadAllText(args));
        Assert.False(File.Exists(Path.Combine(l.Apps, "AtlasSetup.exe")));
    }
}
