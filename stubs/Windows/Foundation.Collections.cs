// Stand-in for Windows.Foundation.Collections: the property-set interface behind settings and the
// ValueSet that pickers carry as continuation data.
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object> { }

    public sealed class ValueSet : Dictionary<string, object>, IPropertySet { }
}
