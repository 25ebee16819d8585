/*
 * Lists the categories a logged message can be filed under.
 */
namespace Zensaro.Core.Common
{
    public enum Category
    {
        General,
        Data,
        Security
    }
}
