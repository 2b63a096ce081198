/*
 * Names the token kinds: variables, plus opening and closing if and each markers.
 */
namespace Dorroza.NorraTo.FillTemplate;

public enum TokenKind
{
    Variable,
    IfOpen,
    IfClose,
    EachOpen,
    EachClose
}
