/*
 * Serializable data shapes for an app catalog entry, its installer, and the downloadable binaries
 * listed under that installer, as read from JSON by the launcher.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class AppDTO
{
    public string id;
    public string title;
    public string subtitle;
    public string description;
    public string thumbnailUrl;
    public string pictureUrl;
    public AppInstallerDTO installer;
    public string versionUrl;
    public string buildVersion;
    public string dataVersion;
    public string installDataUrl;
    /// <summary>
    /// InternalLauncherBehaviour compares this against 2 to choose the ClinicalCase folder and the
    /// CC list for an app.
    /// </summary>
    public int appType;
    public int productIdentifier;
    public string name;
    /// <summary>
    /// Not serialized; holds a sprite built at runtime.
    /// </summary>
    [NonSerialized]
    public Sprite thumbSprite;
    public string appCode;
}

[Serializable]
public class AppInstallerDTO
{
    public string id;
    public string name;
    public string url;
    public string extension;
    public List<AppBinaryDTO> installers;
}

[Serializable]
public class AppBinaryDTO
{
    public string id;
    public string name;
    public string url;
    public string extension;
}
