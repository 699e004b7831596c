/*
 * Pairs a field name with the runtime type of its value.
 */
namespace GalvaRia.Model;

public class PrivotecFieldInfo
{
    public string Name {get;set;}

    public Type ValueType {get;set;}
}
