/*
 * Creates a COM object straight from a loaded DLL, without any registry lookup. The DLL's exported
 * DllGetClassObject is wrapped in a delegate and asked for the class factory of clsid_. That
 * factory then creates the instance, requested as IUnknown. The object's code lives in that DLL,
 * so its LibraryModule should stay loaded while the object is in use.
 */
using System;
using System.Runtime.InteropServices;

namespace DsPlayer
{
    /// <summary>
    /// 登録されていない COM クラスを DLL の DllGetClassObject から作る
    /// </summary>
    public static class ComHelper
    {
        #region COM 定義
        /// <summary>
        /// The Guid attribute on this declaration also supplies the factory IID, which
        /// typeof(IClassFactory).GUID reads and passes to DllGetClassObject.
        /// </summary>
        [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IClassFactory
        {
            void CreateInstance([MarshalAs(UnmanagedType.IUnknown)] object outer_, ref Guid iid_,
                [MarshalAs(UnmanagedType.IUnknown)] out object instance_);
            void LockServer(bool lock_);
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DllGetClassObject(ref Guid clsid_, ref Guid iid_,
            [MarshalAs(UnmanagedType.IUnknown)] out object factory_);

        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        #endregion
        #region メソッド
        /// <summary>
        /// module_ の DllGetClassObject でクラスファクトリを得て clsid_ のインスタンスを作る
        /// </summary>
        public static object CreateInstance(LibraryModule module_, Guid clsid_)
        {
            IntPtr proc = module_.GetProcedure("DllGetClassObject");
            if (proc == IntPtr.Zero)
            {
                // A DLL that does not export DllGetClassObject is not an in-process COM server, so
                // no instance can be made from it.
                throw new EntryPointNotFoundException("DllGetClassObject");
            }
            var getClassObject = (DllGetClassObject)Marshal.GetDelegateForFunctionPointer(proc, typeof(DllGetClassObject));
            Guid iidFactory = typeof(IClassFactory).GUID;
            object factory;
            // A failing HRESULT is turned into an exception here, for example when the DLL has no
            // class for clsid_.
            Marshal.ThrowExceptionForHR(getClassObject(ref clsid_, ref iidFactory, out factory));

            // A static readonly field cannot be passed by ref, so the IID is copied to a local
            // first.
            Guid iidUnknown = IID_IUnknown;
            object instance;
            ((IClassFactory)factory).CreateInstance(null, ref iidUnknown, out instance);
            return instance;
        }
        #endregion
    }
}
