/*
 * Fills one app card from an AppDTO: Init copies the upper-cased title and the subtitle into text
 * fields, then shows the thumbnail either from the sprite already cached on the DTO or by asking
 * APIManager to download it and building the sprite when the static download event fires.
 * OnThumbnailSet is raised in both branches once the thumbnail step ends. A return flag badge is
 * shown when the subtitle equals the current locale's return word.
 */
using Theme;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class AppStorage : MonoBehaviour
{
    [FormerlySerializedAs("app"), FormerlySerializedAs("_app"), SerializeField]
    private AppDTO appDto; 
    public AppDTO AppDto => appDto;

    [SerializeField]
    private Image appThumbnail;

    [SerializeField]
    private GameObject titleObj;
    [SerializeField]
    private GameObject subtitleObj;

    [SerializeField]
    private GameObject returnFlag;
    [SerializeField]
    private TextMeshProUGUI returnFlashTxt;
    
    private TMP_Text titleField;
    private TMP_Text subtitleField;

    public delegate void ThumbnailEvent();
    public event ThumbnailEvent OnThumbnailSet;

    /// <summary>
    /// Must run before anything reads appDto; the text components are fetched here, so titleObj and
    /// subtitleObj each need a TMP_Text.
    /// </summary>
    public void Init(AppDTO appDto)
    {
        titleField = titleObj.GetComponent<TMP_Text>();
        subtitleField = subtitleObj.GetComponent<TMP_Text>();
        
        this.appDto = appDto;
        
        titleField.text = this.appDto.title;
        titleField.text = titleField.text.ToUpper();
        subtitleField.text = this.appDto.subtitle;

        if (appDto.thumbSprite == null)
        {
            // The handler removes itself after the first download event it receives, so this
            // subscription serves a single callback.
            APIManager.OnThumbnailDownloaded += APIManager_OnThumbnailDownloaded;
            APIManager.instance.GetAppThumbnail(this.appDto.thumbnailUrl);
        }
        else
        {
            appThumbnail.sprite = this.appDto.thumbSprite;
            appThumbnail.preserveAspect = true;

            OnThumbnailSet?.Invoke();
        }

        SetVisibilityReturnFlag();
    }

    private string GetCurrentReturnTranslate()
    {
        // Fallback for any locale not listed below; it equals the pt-BR text.
        string returnText = "Retorno";
        
        switch (LocalizationSettings.SelectedLocale.Identifier.Code)
        {
            case "pt-BR":
                returnText = "Retorno";   
                break;
            case "es-ES":
                returnText = "Seguimiento"; 
                break;
            case "en-US":
                returnText = "Follow-up visit";
                break;
        }
        
        return returnText;
    }

    private void SetVisibilityReturnFlag()
    {
        if (appDto.subtitle == GetCurrentReturnTranslate())
        {
            returnFlag.SetActive(true);
            returnFlashTxt.text = GetCurrentReturnTranslate();
        }
        else
        {
            returnFlag.SetActive(false);
        }
    }

    private void APIManager_OnThumbnailDownloaded(byte[] data)
    {

        if (data != null)
        {
            // The 1x1 size is temporary: LoadImage resizes the texture to the decoded image, so a
            // 256x128 PNG yields a 256x128 texture and sprite rect.
            Texture2D tex = new Texture2D(1, 1);
            tex.LoadImage(data);
            
            tex.wrapMode = TextureWrapMode.Clamp;
            
            tex.Apply();
            appDto.thumbSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));

            appThumbnail.sprite = appDto.thumbSprite;
            appThumbnail.preserveAspect = true;
        }

        // Runs even when data is null, so OnThumbnailSet listeners are still notified and the card
        // keeps whatever sprite it already had.
        APIManager.OnThumbnailDownloaded -= APIManager_OnThumbnailDownloaded;
        OnThumbnailSet?.Invoke();
    }
}
