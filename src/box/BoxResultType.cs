/*
 * The outcome kinds held in BoxResult.Type; Created has no BoxOption counterpart.
 */
namespace com.gallavik.csbox.box
{
    enum BoxResultType
    {
        Created,
        Overwrited,
        Duplicated,
        Skipped
    }
}
