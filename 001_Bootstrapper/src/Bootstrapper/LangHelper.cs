/*
 * Switches the UI language of WinForms controls and loads localized strings. ModifyLanguage maps a
 * language to a neutral culture, sets the thread's UI culture and then walks the control tree,
 * applying resources keyed by each control's Name. GetDefineValue then fills a placeholder in a
 * resource string. The nested resource manager loads culture resource sets from the main
 * assembly's manifest resources and caches them in the base ResourceManager's private table. It
 * falls back to the normal lookup when that table or stream is not found.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;

namespace Bootstrapper
{
    public class LangHelper
    {
        /// <summary>
        /// Placeholder token that GetDefineValue replaces inside resource strings.
        /// </summary>
        public const string kVersion = "%VERSION%";

        /// <summary>
        /// The UI culture is set before resources are applied. Later GetString calls made without a
        /// culture, such as the dialog messages, then also resolve in the new language.
        /// </summary>
        public static void ModifyLanguage(Control control, ComponentResourceManager cmp, LanguageItem.ELanguage language)
        {
            CultureInfo cultureInfo = GetCulture(language);
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            ApplyResourceToControl(control, cmp, cultureInfo);
        }

        /// <summary>
        /// Replaces only the first occurrence of target and returns null when target is absent.
        /// Example: "Title %VERSION% (%VERSION%)" with value "abc" finds index 6, resumes at 6 + 9
        /// = 15, and returns "Title abc (%VERSION%)".
        /// </summary>
        public static string GetDefineValue(ComponentResourceManager resources, string resourceName, string target, string value)
        {
            string oldValue = resources.GetString(resourceName);

            // Do string replacement, this is required because WIX localization tables don't allow string substitution
            int index = oldValue.IndexOf(target);

            // Return null if no define is found
            if (index < 0)
            {
                return null;
            }

            // Do string replacement
            int secondIndex = index + target.Length;

            string firstPart = oldValue.Substring(0, index);
            string secondPart = oldValue.Substring(secondIndex);

            oldValue = firstPart + value + secondPart;

            return oldValue;
        }

        /// <summary>
        /// Depth-first: the parent gets its resources before its children, and each control is
        /// looked up under its own Name.
        /// </summary>
        public static void ApplyResourceToControl(Control control, ComponentResourceManager cmp, CultureInfo cultureInfo)
        {
            cmp.ApplyResources(control, control.Name, cultureInfo);
            foreach(Control childControl in control.Controls)
            {
                ApplyResourceToControl(childControl, cmp, cultureInfo);
            }
        }

        /// <summary>
        /// Maps to neutral cultures. Any enum value other than the two handled throws.
        /// </summary>
        private static CultureInfo GetCulture(LanguageItem.ELanguage language)
        {
            switch(language)
            {
                case LanguageItem.ELanguage.English:
                    return new CultureInfo("en");
                case LanguageItem.ELanguage.Chinese:
                    return new CultureInfo("zh");
            }

            throw new Exception("Unexpected language.");
        }

        /// <summary>
        /// Uses the current formatting culture, not the UI culture. Any "zh" variant gives Chinese,
        /// and everything else gives English.
        /// </summary>
        public static LanguageItem.ELanguage GetOSLanguage()
        {
            if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "zh")
            {
                return LanguageItem.ELanguage.Chinese;
            }

            return LanguageItem.ELanguage.English;
        }

        public class SingleAssemblyComponentResourceManager : ComponentResourceManager
        {
            private Type _contextTypeInfo;
            private CultureInfo _neutralResourcesCulture;

            public SingleAssemblyComponentResourceManager(Type t) : base(t)
            {
                _contextTypeInfo = t;
            }

            /// <summary>
            /// A cached set for the culture's name is returned at once. Otherwise, a culture equal
            /// to the assembly's neutral language is swapped for the invariant culture, so the
            /// unsuffixed resources file is used. That file name is then resolved in the namespace
            /// of the type given to the constructor. If that stream is missing, the base lookup
            /// handles the request.
            /// </summary>
            protected override ResourceSet InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
            {
                ResourceSet resourceSet;
                System.Reflection.FieldInfo fieldInfo = typeof(ResourceManager)
                    .GetField("_resourceSets", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Dictionary<string, ResourceSet> resourceSets;
                if (fieldInfo != null)
                {
                    resourceSets = fieldInfo.GetValue(this) as Dictionary<string, ResourceSet>;
                    if (resourceSets != null)
                    {
                        resourceSet = null;
                        lock (resourceSets)
                        {
                            if (resourceSets.TryGetValue(culture.Name, out resourceSet))
                            {
                                return resourceSet;
                            }
                        }
                        System.IO.Stream stream = null;
                        string resourceFileName = null;
                        if (_neutralResourcesCulture == null)
                        {
                            // Computed once per instance on first use and reused on later calls.
                            _neutralResourcesCulture = GetNeutralResourcesLanguage(MainAssembly);
                        }
                        if (_neutralResourcesCulture.Equals(culture))
                        {
                            culture = CultureInfo.InvariantCulture;
                        }
                        resourceFileName = GetResourceFileName(culture);
                        stream = MainAssembly.GetManifestResourceStream(_contextTypeInfo, resourceFileName);
                        if (stream != null)
                        {
                            resourceSet = new ResourceSet(stream);
                            // The set is stored under the name of the culture actually loaded,
                            // which is the invariant one when the neutral language was requested.
                            AddResourceSet(resourceSets, culture.Name, ref resourceSet);
                        }
                        else
                        {
                            resourceSet = base.InternalGetResourceSet(culture, createIfNotExists, tryParents);
                        }
                        return resourceSet;
                    }
                }
                return base.InternalGetResourceSet(culture, createIfNotExists, tryParents);
            }

            /// <summary>
            /// If another set was stored under the name after the lookup above, that cached set
            /// wins. The new set is disposed unless it is also stored elsewhere in the table, and
            /// rs is redirected by ref so the caller returns the cached instance.
            /// </summary>
            private static void AddResourceSet(Dictionary<string, ResourceSet> localResourceSets, string cultureName, ref ResourceSet rs)
            {
                lock (localResourceSets)
                {
                    ResourceSet resourceSet;
                    if (localResourceSets.TryGetValue(cultureName, out resourceSet))
                    {
                        if (resourceSet != rs)
                        {
                            if (!localResourceSets.ContainsValue(rs))
                            {
                                rs.Dispose();
                            }
                            rs = resourceSet;
                        }
                    }
                    else
                    {
                        localResourceSets.Add(cultureName, rs);
                    }
                }
            }
        }
    }
}
