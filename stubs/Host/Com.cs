// Stand-in for the host program's COM helpers. This machine has no running-object table, so
// GetActiveObject fails as the real call does when the program is not running.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MkEUnavailable = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running instance of '{progId}'.", MkEUnavailable);
    }
}

namespace ManicTime.Client.Tracker.Win
{
    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Late-bound property reads through reflection, for objects that are not dynamic themselves.</summary>
        public static dynamic AsDynamic(this object target) => new ReflectionDynamicWrapper(target);

        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}
