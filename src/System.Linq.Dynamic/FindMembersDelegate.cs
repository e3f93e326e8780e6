/*
 * Declares a delegate that finds a type's members by member kind, binding flags and a filter.
 */
using System.Reflection;

namespace System.Linq.Dynamic
{
	public delegate MemberInfo[] FindMembersDelegate(Type type, MemberTypes memberType, BindingFlags bindingAttr, MemberFilter filter, object filterCriteria);
}
