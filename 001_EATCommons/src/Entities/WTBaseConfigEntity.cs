/*
 * Models one entry of the three WAA setting lists. The base keeps the list item id, title and
 * group, and each subclass stores its value in its own property. GetValue and SetValue let code
 * read or write that value without knowing which list the entry came from, so one routine can
 * handle all three kinds.
 */
namespace EAT.Commons.Entities
{
    /// <summary>
    /// WAA配置列表（wtconfig / wtplugins / WTUserProfile）中的一项
    /// </summary>
    public abstract class WTBaseConfigEntity
    {
        /// <summary>
        /// 列表项ID
        /// </summary>
        private int _id;

        private string _title;

        /// <summary>
        /// 分组：EATConstants.ConfigGroup_*
        /// </summary>
        private string _group;

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string Group
        {
            get { return _group; }
            set { _group = value; }
        }

        /// <summary>
        /// Each subclass returns its own value property here; the base has no value field of its
        /// own.
        /// </summary>
        public abstract string GetValue();

        public abstract void SetValue(string value);
    }

    /// <summary>
    /// The three subclasses differ only in the name of the value property; SetValue(x) followed by
    /// GetValue() returns x, and setting the named property directly has the same effect as
    /// SetValue.
    /// </summary>
    public class WTConfigEntity : WTBaseConfigEntity
    {
        private string _wTConfigValue;

        public string WTConfigValue
        {
            get { return _wTConfigValue; }
            set { _wTConfigValue = value; }
        }

        public override string GetValue()
        {
            return this.WTConfigValue;
        }

        public override void SetValue(string value)
        {
            this.WTConfigValue = value;
        }
    }

    public class WTPluginsEntity : WTBaseConfigEntity
    {
        private string _wTPluginsValue;

        public string WTPluginsValue
        {
            get { return _wTPluginsValue; }
            set { _wTPluginsValue = value; }
        }

        public override string GetValue()
        {
            return this.WTPluginsValue;
        }

        public override void SetValue(string value)
        {
            this.WTPluginsValue = value;
        }
    }

    public class WTUserProfileEntity : WTBaseConfigEntity
    {
        private string _wTUserProfileValue;

        public string WTUserProfileValue
        {
            get { return _wTUserProfileValue; }
            set { _wTUserProfileValue = value; }
        }

        public override string GetValue()
        {
            return this.WTUserProfileValue;
        }

        public override void SetValue(string value)
        {
            this.WTUserProfileValue = value;
        }
    }
}
