/*
 * An immutable pair of a language code and the name shown for it in the menu.
 */
namespace PikiTTS.Services;

public sealed class LanguageOption
{
    public LanguageOption(string code, string name)
    {
        Code = code;
        Name = name;
    }

    public string Code { get; }
    public string Name { get; }
}
