/*
 * The opt of downloadAsync and uploadAsync; pairs with BoxResultType's Skipped, Overwrited and
 * Duplicated.
 */
namespace com.gallavik.csbox.box
{
    enum BoxOption
    {
        Skip,
        Overwrite,
        Duplicate
    }
}
