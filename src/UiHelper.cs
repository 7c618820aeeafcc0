using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PELTELOR.ElreVia.PInvoke;

 
namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>
    /// Static helpers for finding focused UI elements and keeping forms on a visible screen; the
    /// focus override state is shared by every copy of this class loaded in the AppDomain.
    /// </summary>
    public static class UIHelper
    {
        /// <summary>
        /// Returns an array of all controls that are in the focused window or with a focused descendant,
        /// from the <code>Form</code> which is hosting the focused control.<br/> 
        /// If there is no active windows created by the running process, an empty array is 
        /// returned.
        /// </summary>      
        [Obsolete("Use the new generic GetFocusedUiElements<T> or GetFirstFocusedUiElement<T> Method instead, which can be overloaded by OEMs for WPF based hosts.")]
        public static Control[] GetFocusedControls()
        {
            // Eager copy of the lazy enumeration, so the focus is read once at call time rather
            // than when the caller iterates.
            return EnumerateFocusedWindowsFormsElements<Control>().ToArray();
        }


        /// <summary>
        /// Returns true, if all parents are visible.
        /// </summary>      
        public static bool IsShown(Control control)
        {
            if (control == null)
                throw new ArgumentNullException("control");
            // Walks up to the top-level parent; a single hidden ancestor makes the control not
            // shown even if its own Visible is true.
            while (control != null)
            {
                if (!control.Visible)
                    return false;
                control = control.Parent;
            }
            return true;
        }


        /// <summary>
        /// Make sure that the form, at least partly, is shown on one of the available screens(monitors).  
        /// Moves the form into the first found screen if the form does not intersect any screen's rectangle.
        /// </summary>
        /// <param name="form">The form</param>
        public static void AssureFormIsVisibleOnScreen(Form form)
        {
            // Bounds are in screen coordinates, so a form that touches any monitor by even one
            // pixel is left where it is.
            Rectangle rect = form.Bounds;
            Screen defaultScreen = null;
            foreach (Screen screen in Screen.AllScreens)
            {
                // The first screen in Screen.AllScreens is used as the fallback target when the
                // form intersects none.
                if (defaultScreen == null)
                    defaultScreen = screen;

                if (rect.IntersectsWith(screen.Bounds))
                    return; // no need to check more
            }

            if (defaultScreen != null)
            {
                // center to the default screen
                int centerX = defaultScreen.Bounds.X + (defaultScreen.Bounds.Width - form.Width) / 2;
                int centerY = defaultScreen.Bounds.Y + (defaultScreen.Bounds.Height - form.Height) / 2;

                if (centerX < defaultScreen.Bounds.X)
                    centerX = defaultScreen.Bounds.X;

                if (centerY < defaultScreen.Bounds.Y)
                    centerY = defaultScreen.Bounds.Y;

                form.Location = new Point(centerX, centerY);
            }
        }


        /// <summary>
        /// OEMs can use this to get focused elements of their favourite UI framework.
        /// The generic parameter specifies the type of UI element which is searched for.
        /// The <code>OverriddenUiFocusGetter</code> is set via reflection/plugin loading from the stub assembly
        /// which is loaded outside of ElreVia.exe which defines the overriding SetFocusedUiElementOverride(Func[IEnumerable] overridingInstance) method.
        /// </summary>
        /// <typeparam name="T">The type to query</typeparam>
        /// <returns>List of focused UI items that match type T.</returns>
        public static IEnumerable<T> GetFocusedUiElements<T>() where T : class
        {
            // When an override is installed it fully replaces the Windows Forms lookup, even if it
            // yields nothing of type T.
            if (OverriddenUiFocusGetter != null)
            {
                IEnumerable focusedElements = OverriddenUiFocusGetter();
                // A null result from the override is treated as an empty sequence; elements not of
                // type T are filtered out.
                return focusedElements != null ? focusedElements.OfType<T>() : Array.Empty<T>();
            }
            return EnumerateFocusedWindowsFormsElements<T>();
        }


        /// <summary>
        /// Returns the first focused UI item or null.
        /// </summary>
        /// <typeparam name="T">The type to query</typeparam>
        /// <returns>first focused UI element that match type T or null.</returns>
        public static T GetFirstFocusedUiElement<T>() where T : class
        {
            return GetFocusedUiElements<T>().FirstOrDefault();
        }


        /// <summary>
        /// Enumerates the control that has the input focus and all of its parents that match type T.<br/>
        /// If no control of the running process has the focus, the enumeration is empty.
        /// </summary>
        private static IEnumerable<T> EnumerateFocusedWindowsFormsElements<T>() where T : class
        {
            // GetFocus reports only the focus of the calling thread's message queue, so this must
            // run on the UI thread to find anything.
            IntPtr focusedWindow = User32.GetFocus();
            if (focusedWindow != IntPtr.Zero)
            {
                // FromHandle fails for native child windows that are not Controls themselves (for
                // example the edit part of a combo box); FromChildHandle then finds the owning
                // Control.
                Control myControl = Control.FromHandle(focusedWindow);
                if (myControl == null)
                    myControl = Control.FromChildHandle(focusedWindow);

                // Yields from the focused control outward to its form, so the innermost match
                // comes first and FirstOrDefault returns it.
                while (myControl != null)
                {
                    var wfControlAsT = myControl as T;
                    if (wfControlAsT != null)
                    {
                        yield return wfControlAsT;
                    }

                    myControl = myControl.Parent;
                }
            }
        }

        /// <summary>
        /// Copies of this assembly older than this version are ignored when the override is
        /// propagated.
        /// </summary>
        internal static readonly Version    MIN_PATCH_VERSION     = new Version(3, 0, 24, 0);
        /// <summary>
        /// Identity of this copy of the assembly; other loaded copies must match its name and
        /// public key token to receive the override.
        /// </summary>
        internal static readonly AssemblyName MY_ASSEMBLY_NAME      = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
        internal static readonly byte[]     MY_KEY_TOKEN          = MY_ASSEMBLY_NAME.GetPublicKeyToken();
        /// <summary>
        /// Set only by the copy on which SetFocusedUiElementOverride was called; each other copy
        /// compares against it in SetNewOverridingInstance.
        /// </summary>
        private static bool                 AssemblyLoadFocusUiHandlerRegistered = false;
        
        ///<summary>
        /// Field that is internally used by the GetFocusedUiElements methods.
        /// Can be overwritten by OEMs via the SetFocusedUiElementOverride method.
        ///</summary>
        internal static Func<IEnumerable>   OverriddenUiFocusGetter = null;

        /// <summary>
        /// OEMs can use this method to override the elements returned by the GetFocusedUiElements methods.
        /// </summary>
        /// <param name="overridingInstance">The custom method that provides to focused elements.</param>
        public static void SetFocusedUiElementOverride(Func<IEnumerable> overridingInstance)
        {
            // Pushes the override into every loaded copy of this assembly, including this one, and
            // into copies loaded later through the AssemblyLoad handler.
            AppDomain domain = AppDomain.CurrentDomain;
            if (!AssemblyLoadFocusUiHandlerRegistered)
            {
                // Subscribed once; repeated calls only update the override without adding a second
                // handler.
                domain.AssemblyLoad += currentDomain_AssemblyLoad;
                AssemblyLoadFocusUiHandlerRegistered = true;
            }

            foreach (Assembly assembly in domain.GetAssemblies())
            {
                CheckFocusedUiOverrideForAssembly(assembly, overridingInstance);
            }
        }


        private static void currentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            // Assemblies loaded later receive the override that is current at their load time.
            CheckFocusedUiOverrideForAssembly(args.LoadedAssembly, OverriddenUiFocusGetter);
        }

        private static void CheckFocusedUiOverrideForAssembly(Assembly assembly, Func<IEnumerable> overridingInstance)
        {
            AssemblyName assemblyName = new AssemblyName(assembly.FullName);

            // Only copies with the same simple name and at least the minimum version are
            // considered.
            if(assemblyName.Name != MY_ASSEMBLY_NAME.Name ||
               assemblyName.Version < MIN_PATCH_VERSION)
                return;

            byte[]  publicKeyToken= assemblyName.GetPublicKeyToken();

            // The public key token must match this copy's, so only copies signed with the same key
            // are called.
            if(!MY_KEY_TOKEN.SequenceEqual(publicKeyToken))
                return;

            // Reflection-only assemblies cannot run code, so invoking their method would throw.
            if (assembly.ReflectionOnly)
                return; // Assembly is not loaded for execution

            // True only for the copy with exactly this version, which is normally this copy
            // itself; every other copy is told to expect no registered handler.
            bool bDesiredHandlerState = assemblyName.Version == MY_ASSEMBLY_NAME.Version;

            Type uiHelperType = assembly.GetType(typeof(UIHelper).FullName);
            if(uiHelperType == null)
                return;

            // Found by name through reflection because each copy's UIHelper is a distinct type;
            // renaming or changing the signature of SetNewOverridingInstance silently stops
            // propagation.
            MethodInfo methodInfo = uiHelperType.GetMethod("SetNewOverridingInstance", BindingFlags.Static | BindingFlags.NonPublic);

            if(methodInfo == null || methodInfo.GetParameters().Length != 2)
                return;

            methodInfo.Invoke(null, new object[]{overridingInstance, bDesiredHandlerState});
        }

        internal static void SetNewOverridingInstance(Func<IEnumerable> overridingInstance, bool bDesiredHandlerState)
        {
            // Throws when a second copy also registered its own handler (other copies expect
            // false) or when the calling copy has no handler registered.
            if(bDesiredHandlerState != AssemblyLoadFocusUiHandlerRegistered)
                throw new InvalidOperationException("Someone called SetFocusedUiElementOverride on two different assembly versions!");

            OverriddenUiFocusGetter = overridingInstance;
        }
    }
}
