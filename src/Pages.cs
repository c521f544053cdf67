/// <summary>
/// Indexes of UIManager's views and of their contents, in the scene's order.
/// </summary>
public enum Views
{
    LOGIN = 0
}

public enum ExternalPages
{
    LOGIN = 0
}

public enum InternalPages
{
    LOADING = 0
}

public enum ExternalLauncherViews
{
    Splash = 0,
    Nickname = 1
}
