/*
 * Four strategies; IUpdateService.ParseStrategy turns a raw string into one.
 */
namespace GalvaRia.Interface.Update;

public enum UpdatePackageStrategy
{
    Normal,
    Silent,
    Force,
    Violent
}
