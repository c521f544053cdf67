/*
 * Key sets for theme slots: image and text colors, font weights with italic variants, and color
 * sets for interactive controls.
 */
namespace Theme
{
    public enum ImageColors
    {
        imageSolidBg,
        formSolidBg,
        formSolidBg2,
        icon,
        contour,
        error,
        detail
    }

    public enum TextColors
    {
        textPrimary,
        textSecondary,
        textButton,
        textInputField,
        textError,
        textDetail
    }

    public enum Fonts
    {
        regular,
        regularItalic,
        medium,
        mediumItalic,
        semiBold,
        semiBoldItalic,
        bold,
        boldItalic
    }

    /// <summary>
    /// Values follow declaration order, so inserting an entry mid-list shifts the number of every
    /// later entry.
    /// </summary>
    public enum InteractionColorBlocks
    {
        buttonPrimary,
        buttonSecondary,
        buttonWhiteGreen,
        buttonOutro,
        buttonIcon,
        buttonText,
        intputField,
        dropdown,
        buttonPicture,
        buttonInvisibleBg,
        buttonRed
    }
}
