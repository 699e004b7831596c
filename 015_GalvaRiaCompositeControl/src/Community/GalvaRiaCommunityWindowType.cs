/*
 * Three community window kinds; Post is the default zero value.
 */
namespace GalvaRia.CompositeControl.Community;

public enum GalvaRiaCommunityWindowType
{
    Post,
    Details,
    ImagePreview
}
