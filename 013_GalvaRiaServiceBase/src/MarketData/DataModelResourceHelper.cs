/*
 * Reads an XML file embedded as a manifest resource of the executing assembly and parses it into
 * an `XElement`. Resource names are the assembly's simple name plus "." plus the sub-path, so
 * "MarketData.QuoteFieldData.xml" resolves to "<AssemblyName>.MarketData.QuoteFieldData.xml".
 */
using GalvaRia.Util;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace GalvaRia.ServiceBase.MarketData
{
    public static class DataModelResourceHelper
    {
        public static XElement LoadDataModelResourceToXElement(string sub_path)
        {
            string xmlStr = LoadDataModelResourceToString(sub_path);
            // Parses with `LoadOptions.None`, so insignificant whitespace is not kept.
            return XmlFileHelper.ParseElement(xmlStr, LoadOptions.None);
        }

        public static string LoadDataModelResourceToString(string sub_path)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string fileName = assembly.GetName().Name + "." + sub_path;
            // A missing resource throws `FileNotFoundException` naming the full resource name
            // rather than returning null.
            using (Stream stream = assembly.GetManifestResourceStream(fileName) ?? throw new FileNotFoundException($"未找到内嵌 XML 资源: {fileName}", fileName))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }
    }
}
