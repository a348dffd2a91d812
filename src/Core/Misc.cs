// Namespaces that the library's files name; the types here are all that they use of them.

namespace Quarelix.Core.DB
{
    /// <summary>
    /// The product or edition that a panel belongs to.
    /// </summary>
    public enum Product
    {
        None,
        NüHelp
    }

    /// <summary>
    /// An object tagged with a Product.
    /// </summary>
    public interface IHasProduct
    {
        Product? ProductValue { get; set; }
    }
}

namespace Quarelix.Core.Collections
{
    static class CollectionsNamespace { }
}

namespace Quarelix.Core.Xml.Serialization
{
    static class XmlSerializationNamespace { }
}

namespace Quarelix.Core.Win
{
    static class WinNamespace { }
}
