/*
 * Sets up the app's desktop window and handles its title-bar buttons and drags by calling
 * BorderlessWindow. On wake the window is set to defaultWindowSize in windowed mode and then
 * switched to frameless. Maximize and restore swap which of the two buttons is visible, set
 * canMoveWindow and resize internalLauncher's app list. BorderlessWindow.framed guards both frame
 * switches and blocks dragging while a frame is shown.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class AppWindow : MonoBehaviour, IDragHandler
{
    public Vector2Int defaultWindowSize;

    /// <summary>
    /// Added to the screen size when framing and subtracted from defaultWindowSize when frameless,
    /// e.g. 1280x720 with a 16x39 border gives 1264x681.
    /// </summary>
    public Vector2Int borderSize;

    [SerializeField]
    private InternalLauncherBehaviour internalLauncher;

    [SerializeField]
    private GameObject maximizeButton;

    [SerializeField]
    private GameObject restoreButton;

    [SerializeField]
    private GameObject titleBarButtons;

    /// <summary>
    /// Running sum of pointer deltas used as the window offset; it carries over between drags.
    /// </summary>
    private Vector2 _deltaValue = Vector2.zero;

    /// <summary>
    /// False while maximized, so title-bar drags do nothing.
    /// </summary>
    private bool canMoveWindow = true;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
    private void InitializeWindow()
    {
        Screen.SetResolution(defaultWindowSize.x, defaultWindowSize.y, FullScreenMode.Windowed, 30);
        OnNoBorderBtnClick();
    }

    private void Awake()
    {
        InitializeWindow();
        maximizeButton.SetActive(true);
        restoreButton.SetActive(false);
        titleBarButtons.SetActive(true);
    }

    public void OnBorderBtnClick()
    {
        // Skipping when already framed stops borderSize being added to the size a second time.
        if (BorderlessWindow.framed)
        {
            return;
        }
        BorderlessWindow.SetFramedWindow();
        BorderlessWindow.MoveWindowPos(Vector2Int.zero, Screen.width + borderSize.x,
            Screen.height + borderSize.y);      
    }

    public void OnNoBorderBtnClick()
    {
        if (!BorderlessWindow.framed)
        {
            return;
        }
        BorderlessWindow.SetFramelessWindow();
        BorderlessWindow.MoveWindowPos(Vector2Int.zero, defaultWindowSize.x - borderSize.x,
            defaultWindowSize.y - borderSize.y);
    }

    public void OnRestoreBtnClick()
    {
        canMoveWindow = true;
        maximizeButton.SetActive(true);
        restoreButton.SetActive(false);
        BorderlessWindow.RestoreWindow();
        // Clears the UI selection so the clicked button does not stay in its selected state.
        if (EventSystem.current.currentSelectedGameObject != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
        internalLauncher.SetAppListSize(false);
    }

    public void OnCloseBtnClick()
    {
        if (EventSystem.current.currentSelectedGameObject != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
        // Restores the window and the app list size before quitting.
        OnRestoreBtnClick();
        Application.Quit();
    }

    public void OnMinimizeBtnClick()
    {
        if (EventSystem.current.currentSelectedGameObject != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
        BorderlessWindow.MinimizeWindow();
    }

    public void OnMaximizeBtnClick()
    {
        canMoveWindow = false;
        maximizeButton.SetActive(false);
        restoreButton.SetActive(true);
        BorderlessWindow.MaximizeWindow();

        if (EventSystem.current.currentSelectedGameObject != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
        internalLauncher.SetAppListSize(true);
    }

    public void OnDrag(PointerEventData data)
    {
        if (BorderlessWindow.framed)
        {
            return;
        }
        if (canMoveWindow)
        {
            // Moves of (5,0) then (3,2) give an offset of (8,2).
            _deltaValue += data.delta;
            if(data.dragging)
                BorderlessWindow.MoveWindowPos(_deltaValue, defaultWindowSize.x - borderSize.x, defaultWindowSize.y - borderSize.y); // To drag the window to desired position by the app title bar
        }
    }
}
