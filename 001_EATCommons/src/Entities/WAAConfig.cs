/*
 * Defines the plain shapes used to write and read one site collection's WAA settings as XML: a
 * WAAConfig holding a Url and three lists of title, value and group items.
 */
using System.Collections.Generic;

namespace EAT.Commons.Entities
{
    /// <summary>
    /// 导出/导入的配置项（XmlSerializer）
    /// </summary>
    public class ConfigItem
    {
        /// <summary>
        /// Title, Value and Group mirror the Title, GetValue() and Group of a WTBaseConfigEntity,
        /// so one item corresponds to one list entry.
        /// </summary>
        private string _title;

        private string _value;

        private string _group;

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public string Group
        {
            get { return _group; }
            set { _group = value; }
        }
    }

    /// <summary>
    /// 一个站点集合的WAA配置，用于导出/导入XML文件，也是AppConfigs中默认配置的格式
    /// </summary>
    public class WAAConfig
    {
        private string _url;

        /// <summary>
        /// The lists start empty rather than null, so a new WAAConfig can be filled with Add
        /// straight away.
        /// </summary>
        private List<ConfigItem> _wTConfig = new List<ConfigItem>();

        private List<ConfigItem> _wTUserProfile = new List<ConfigItem>();

        private List<ConfigItem> _wTPlugins = new List<ConfigItem>();

        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        public List<ConfigItem> WTConfig
        {
            get { return _wTConfig; }
            set { _wTConfig = value; }
        }

        public List<ConfigItem> WTUserProfile
        {
            get { return _wTUserProfile; }
            set { _wTUserProfile = value; }
        }

        public List<ConfigItem> WTPlugins
        {
            get { return _wTPlugins; }
            set { _wTPlugins = value; }
        }
    }
}
