using System.Xml.Serialization;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// A version number that serializes to XML as its text; None (0.0) means none was recorded.
    /// </summary>
    public class Version
    {
        public static readonly Version None = new Version();
        private System.Version _version = new System.Version(0, 0);

        public Version()
        {
        }

        public Version(string version)
        {
            _version = new System.Version(version);
        }

        [XmlText]
        public string Value
        {
            get { return _version.ToString(); }
            set { _version = new System.Version(value); }
        }

        public static bool operator <(Version left, Version right)
        {
            return left._version < right._version;
        }

        public static bool operator >(Version left, Version right)
        {
            return left._version > right._version;
        }

        public static bool operator ==(Version left, Version right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Version left, Version right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Version;
            return !ReferenceEquals(other, null) && _version.Equals(other._version);
        }

        public override int GetHashCode()
        {
            return _version.GetHashCode();
        }

        public override string ToString()
        {
            return _version.ToString();
        }
    }
}
