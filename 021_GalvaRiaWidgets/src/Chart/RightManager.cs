/*
 * Reads and writes the user's price-adjustment setting, the "fuquan_state" item, stored in a
 * per-user XML file, and converts between its "status,volume" text and RightArgs. The file path
 * and the loaded document are held in static fields on first use and reused afterwards, so every
 * call goes through the single instance and shares one document. A caller typically reads with
 * get_key_value and GetRight, then writes with SetRight and write_key_value. Load and save
 * failures are absorbed: reads fall back to a default document and writes report false.
 */
using GalvaRia.Business.Authentication;
using System;
using System.Linq;
using System.Xml.Linq;
using GalvaRia.Model;
using GalvaRia.Business.Paths;
using GalvaRia.Util;
namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 复权方式处理类
    /// </summary>
    internal sealed class RightManager
    {
        private RightManager()
        {
        }
        /// <summary>
        /// Resolved from the current user name on first use only; later calls keep that path even
        /// if the user changes.
        /// </summary>
        static string file_path = null;

        static XDocument notes_xml = null;
        public delegate void RightHandler(object o, RightArgs right);
        public static RightManager instance = new RightManager();
        private string get_user_config_path()
        {
            if (file_path != null)
                return file_path;
            file_path = AppPaths.GetRightConfigPath(get_current_user_name());
            return file_path;
        }
        private string get_current_user_name()
        {
            return CurrentUserStorageIdentity.Require(nameof(RightManager));
        }
        /// <summary>
        /// Loads or creates the file on the first call. If that throws, the cache is cleared and
        /// create_config_doc supplies an in-memory default, so callers get a document rather than
        /// an exception.
        /// </summary>
        private XDocument get_user_config_doc()
        {
            if (notes_xml == null)
            {
                try
                {
                    notes_xml = XmlFileHelper.LoadOrCreateDocument(
                        get_user_config_path(),
                        CreateDefaultConfigDocument,
                        true,
                        LoadOptions.None);
                }
                catch (Exception)
                {
                    notes_xml = null;
                    return create_config_doc();
                }
            }
            return notes_xml;
        }

        /// <summary>
        /// Saving the new default is best effort; a failed save is ignored and the unsaved document
        /// stays cached.
        /// </summary>
        private XDocument create_config_doc()
        {
            if (notes_xml == null)
            {
                notes_xml = CreateDefaultConfigDocument();
                try
                {
                    XmlFileHelper.SaveDocument(get_user_config_path(), notes_xml, true);
                }
                catch
                {
                }
            }
            return notes_xml;
        }

        /// <summary>
        /// The default value "1,0" reads back through GetRight as Forward with volume not excluded.
        /// The second item has no attributes, so name lookups always pass over it.
        /// </summary>
        private static XDocument CreateDefaultConfigDocument()
        {
            return new XDocument(
                new XElement("privotec",
                    new XElement("config_flag",
                        new XElement("item",
                            new XAttribute("name", "fuquan_state"),
                            new XAttribute("value", "1,0")
                        ),
                        new XElement("item")
                    )
                )
            );
        }

        /// <summary>
        /// 读取配置文档中相应配置项的值
        /// </summary>
        public string get_key_value(string key)
        {
            string value = string.Empty;
            XDocument doc = get_user_config_doc();
            if (doc != null)
            {
                // The null-conditional chain returns null if the root or config_flag is missing.
                // With no matching item or no value attribute, the result is an empty string.
                XElement item = doc.Root?.Element("config_flag")?.Elements("item")
                    .FirstOrDefault(item => item.Attribute("name")?.Value == key);
                if (item != null)
                {
                    XAttribute? atrribute = item.Attribute("value");
                    if (atrribute != null)
                        value = atrribute.Value;
                }
            }
            return value;
        }

        /// <summary>
        /// 修复状态结构赋值
        /// </summary>
        public RightArgs GetRight(string value)
        {
            RightArgs ret = new RightArgs();
            // A value with a comma always splits into at least two parts, so tmp[1] exists; any
            // parts after the second are ignored. Example: "2,1" gives Backward with volume
            // excluded.
            if (value.Contains(","))
            {
                ret.Status = RightStatus.Exclude;
                string[] tmp = value.Split(',');
                if (tmp[0] == "1")
                {
                    ret.Status = RightStatus.Forward;
                }
                if (tmp[0] == "2")
                {
                    ret.Status = RightStatus.Backward;
                }
                // A second part other than "0" or "1" leaves IsVolumeExclude at its default.
                if (!string.IsNullOrEmpty(tmp[1]))
                {
                    if (tmp[1] == "0")
                        ret.IsVolumeExclude = false;
                    if (tmp[1] == "1")
                        ret.IsVolumeExclude = true;
                }
                return ret;
            }
            // Without a comma, only "1" and "2" are recognised; anything else, including an empty
            // string, means Exclude.
            ret.Status = RightStatus.Exclude;

            if (value == "1")
            {
                ret.Status = RightStatus.Forward;
            }
            if (value == "2")
            {
                ret.Status = RightStatus.Backward;
            }
            return ret;
        }

        /// <summary>
        /// 根据结构信息生成修复数据
        /// </summary>
        public string SetRight(RightArgs opt)
        {
            // Forward with volume excluded gives "1,1". A status outside the three handled values
            // leaves the first part empty, for example ",0", which GetRight reads back as Exclude.
            string fstr = "{0},{1}";
            string rightArgs = string.Empty;
            if (opt.Status == RightStatus.Exclude)
            {
                rightArgs = "0";
            }
            else if (opt.Status == RightStatus.Forward)
            {
                rightArgs = "1";
            }
            else if (opt.Status == RightStatus.Backward)
            {
                rightArgs = "2";
            }


            return string.Format(fstr, rightArgs, opt.IsVolumeExclude ? "1" : "0");
        }

        /// <summary>
        /// 修改修复配置文档中相应配置项的值
        /// </summary>
        public bool write_key_value(string key, string vlue)
        {
            // Returns false only when the save throws. A missing key or value attribute changes
            // nothing and still returns true. The value is updated in memory before saving, so
            // later reads see it even if the save fails.
            XDocument doc = get_user_config_doc();
            if (doc != null)
            {
                XElement item = doc.Root?.Element("config_flag")?.Elements("item")
                    .FirstOrDefault(item => item.Attribute("name")?.Value == key);
                if (item != null)
                {
                    XAttribute? atrribute = item.Attribute("value");
                    if (atrribute != null)
                    {
                        atrribute.Value = vlue;
                        try
                        {
                            XmlFileHelper.SaveDocument(get_user_config_path(), doc, true);
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}
