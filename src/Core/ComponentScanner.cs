/*
 * Builds text catalogs of the Grasshopper component registry and caches each one for the life of
 * the process. EnsureScan runs ScanComponents once, walking the component server's proxies into a
 * category → subcategory → component tree whose keys are kept sorted by SortedDictionary. Each
 * public getter takes the shared lock, gets that tree and formats it into one string: the core
 * reference covers only the essential categories, while the user index and plugin details cover
 * every other category. Once a string is cached, including an empty string after an error or an
 * empty scan, it is never rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace PilotGH.Core
{
    public class ComponentScanner
    {
        /// <summary>
        /// Shared by EnsureScan and all three getters. The getters call EnsureScan while already
        /// holding it, which works because a C# lock can be re-entered by the thread that holds it.
        /// </summary>
        private static readonly object _scanLock = new object();

        /// <summary>
        /// Null means no scan is stored yet. If ScanComponents returns null because there is no
        /// component server, this stays null and the next call scans again.
        /// </summary>
        private static SortedDictionary<string, SortedDictionary<string, List<ComponentInfo>>> _cachedScan;
        /// <summary>
        /// These three strings use null to mean "not built". Any other value, even "", is returned
        /// as is from then on.
        /// </summary>
        private static string _cachedCoreRef;
        private static string _cachedUserIndex;
        private static string _cachedPluginDetails;

        /// <summary>
        /// Categories in this set go only into the core reference. Every other category goes into
        /// the user index and the plugin details.
        /// </summary>
        private static readonly HashSet<string> EssentialCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Params", "Maths", "Vector", "Curve", "Surface", "Transform"
        };
        private static readonly HashSet<string> SecondaryCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Sets", "Mesh", "Intersect", "Display"
        };
        /// <summary>
        /// Inside the Params category, only entries whose Name is in this case-insensitive set
        /// appear in the core reference. The others are counted as skipped.
        /// </summary>
        private static readonly HashSet<string> ParamContainerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Point", "Curve", "Surface", "Brep", "Geometry", "Mesh", "Line", "Circle", "Arc", "Plane", "Vector",
            "Rectangle", "Box", "Number", "Integer", "Boolean", "Text", "Colour", "Domain", "Domain²", "Interval",
            "Interval2D", "Path", "Transform", "Matrix", "Time", "Field", "Group", "Data", "Guid", "SubD"
        };

        /// <summary>
        /// One registry entry. User objects keep empty port lists, and Width and Height stay 0 when
        /// no layout bounds could be read.
        /// </summary>
        private class ComponentInfo
        {
            public string Name;
            public string Description;
            public string Category;
            public string SubCategory;
            public Guid ComponentGuid;
            public bool IsParam;
            public bool IsUserObject;
            public int Width;
            public int Height;
            public List<ParamInfo> Inputs = new List<ParamInfo>();
            public List<ParamInfo> Outputs = new List<ParamInfo>();
        }

        /// <summary>
        /// Optional is filled in only for component inputs. Outputs and standalone params leave it
        /// false.
        /// </summary>
        private class ParamInfo
        {
            public string Name;
            public string NickName;
            public string TypeName;
            public bool Optional;
        }

        /// <summary>
        /// Double-checked locking: the unlocked check lets callers skip the lock after the first
        /// scan, and the second check stops a waiting thread from scanning again.
        /// </summary>
        private static SortedDictionary<string, SortedDictionary<string, List<ComponentInfo>>> EnsureScan()
        {
            if (_cachedScan != null) return _cachedScan;
            lock (_scanLock)
            {
                if (_cachedScan != null) return _cachedScan;
                var scanner = new ComponentScanner();
                _cachedScan = scanner.ScanComponents();
                return _cachedScan;
            }
        }

        /// <summary>
        /// Lists the essential categories, one line per subcategory, in the form "Category&gt;Sub:
        /// entry, entry". Each entry uses the full FormatComponent form with ports and size.
        /// </summary>
        public static string GetCoreReference()
        {
            if (_cachedCoreRef != null) return _cachedCoreRef;
            lock (_scanLock)
            {
            if (_cachedCoreRef != null) return _cachedCoreRef;
            // Any exception while building the text is logged and caches "" for good.
            try
            {
                var grouped = EnsureScan();
                // An empty or missing scan is also cached as "", so later calls do not retry here
                // even if a scan succeeds afterwards.
                if (grouped == null || grouped.Count == 0) { _cachedCoreRef = ""; return _cachedCoreRef; }

                var nameCounts = BuildNameCounts(grouped);

                var sb = new System.Text.StringBuilder();
                int count = 0, skipped = 0;

                foreach (var category in grouped)
                {
                    if (!EssentialCategories.Contains(category.Key)) continue;

                    bool isParamCategory = category.Key.Equals("Params", StringComparison.OrdinalIgnoreCase);

                    foreach (var subcat in category.Value)
                    {
                        // In the Params category keep only the standalone param containers
                        List<ComponentInfo> components;
                        if (isParamCategory)
                        {
                            components = subcat.Value.Where(c => ParamContainerNames.Contains(c.Name)).ToList();
                            // Only counts how many entries were filtered out, for the log line
                            // below.
                            skipped += subcat.Value.Count - components.Count;
                        }
                        else
                        {
                            components = subcat.Value;
                        }
                        // A subcategory left empty by the Params filter is dropped entirely, so no
                        // bare "Category>Sub: " header is written.
                        if (components.Count == 0) continue;

                        sb.Append(category.Key + ">" + subcat.Key + ": ");
                        var items = new List<string>();
                        foreach (var c in components.OrderBy(c => c.Name))
                        {
                            count++;
                            // Names are counted across the whole registry, so a name found twice
                            // anywhere gets its category as a prefix. For example, two entries
                            // named Point in Params and Vector become "Params:Point" and
                            // "Vector:Point". Two duplicates in the same category still end up
                            // with the same label.
                            string displayName = nameCounts.TryGetValue(c.Name, out int cnt) && cnt > 1
                                ? category.Key + ":" + c.Name : c.Name;
                            items.Add(FormatComponent(c, displayName));
                        }
                        sb.AppendLine(string.Join(", ", items));
                    }
                }

                _cachedCoreRef = sb.ToString();
                PilotLog.Write("Scanner", $"Core registry: {_cachedCoreRef.Length} chars ({count} components, {skipped} params skipped)");
                }
            catch (Exception ex) { PilotLog.Write("Scanner", "Core ref error: " + ex.Message); _cachedCoreRef = ""; }
            }
            return _cachedCoreRef;
        }

        /// <summary>
        /// Covers every category outside the essential set, listing only "Name#GUID" for each
        /// entry. The GUID uses format D, which is 32 hex digits with hyphens. It uses the same
        /// duplicate-name prefixing as the core reference.
        /// </summary>
        public static string GetUserComponentIndex()
        {
            if (_cachedUserIndex != null) return _cachedUserIndex;
            lock (_scanLock)
            {
            if (_cachedUserIndex != null) return _cachedUserIndex;
            try
            {
                var grouped = EnsureScan();
                if (grouped == null || grouped.Count == 0) { _cachedUserIndex = ""; return _cachedUserIndex; }

                var nameCounts = BuildNameCounts(grouped);

                var sb = new System.Text.StringBuilder();
                int count = 0;

                foreach (var category in grouped)
                {
                    if (EssentialCategories.Contains(category.Key)) continue;

                    foreach (var subcat in category.Value)
                    {
                        if (subcat.Value.Count == 0) continue;

                        sb.Append(category.Key + ">" + subcat.Key + ": ");
                        var items = new List<string>();
                        foreach (var c in subcat.Value.OrderBy(c => c.Name))
                        {
                            count++;
                            string displayName = nameCounts.TryGetValue(c.Name, out int cnt) && cnt > 1
                                ? category.Key + ":" + c.Name : c.Name;
                            items.Add($"{displayName}#{c.ComponentGuid:D}");
                        }
                        sb.AppendLine(string.Join(", ", items));
                    }
                }

                _cachedUserIndex = sb.Length > 0 ? sb.ToString() : "";
                PilotLog.Write("Scanner", $"User component index: {_cachedUserIndex.Length} chars ({count} components)");
                }
            catch (Exception ex) { PilotLog.Write("Scanner", "User index error: " + ex.Message); _cachedUserIndex = ""; }
            }
            return _cachedUserIndex;
        }

        /// <summary>
        /// Counts are case-insensitive, so "point" and "Point" count as the same name.
        /// </summary>
        private static Dictionary<string, int> BuildNameCounts(
            SortedDictionary<string, SortedDictionary<string, List<ComponentInfo>>> grouped)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var cat in grouped.Values)
                foreach (var sub in cat.Values)
                    foreach (var c in sub)
                    {
                        if (!counts.ContainsKey(c.Name)) counts[c.Name] = 0;
                        counts[c.Name]++;
                    }
            return counts;
        }

        /// <summary>
        /// Covers the same categories as the user index but uses the full port and size format.
        /// Names are never prefixed here, and no empty-subcategory check is made before writing a
        /// header.
        /// </summary>
        public static string GetPluginDetails()
        {
            if (_cachedPluginDetails != null) return _cachedPluginDetails;
            lock (_scanLock)
            {
            if (_cachedPluginDetails != null) return _cachedPluginDetails;
            try
            {
                var grouped = EnsureScan();
                if (grouped == null || grouped.Count == 0) { _cachedPluginDetails = ""; return _cachedPluginDetails; }
                var sb = new System.Text.StringBuilder();
                int count = 0;
                foreach (var category in grouped)
                {
                    if (EssentialCategories.Contains(category.Key)) continue;
                    foreach (var subcat in category.Value)
                    {
                        sb.Append(category.Key + ">" + subcat.Key + ": ");
                        var items = new List<string>();
                        foreach (var c in subcat.Value.OrderBy(c => c.Name))
                        {
                            count++;
                            items.Add(FormatComponent(c, c.Name));
                        }
                        sb.AppendLine(string.Join(", ", items));
                    }
                }
                _cachedPluginDetails = sb.Length > 0 ? sb.ToString() : "";
                PilotLog.Write("Scanner", $"Lookup details: {_cachedPluginDetails.Length} chars ({count} components)");
                }
            catch (Exception ex) { PilotLog.Write("Scanner", "Plugin details error: " + ex.Message); _cachedPluginDetails = ""; }
            }
            return _cachedPluginDetails;
        }

        /// <summary>
        /// Returns null when no component server exists. Obsolete and hidden proxies are skipped,
        /// as are proxies with no name or no category. A missing subcategory is filed under
        /// "General".
        /// </summary>
        private SortedDictionary<string, SortedDictionary<string, List<ComponentInfo>>> ScanComponents()
        {
            var server = Grasshopper.Instances.ComponentServer;
            if (server == null) return null;

            var all = new SortedDictionary<string, SortedDictionary<string, List<ComponentInfo>>>();
            int userObjects = 0;

            foreach (var proxy in server.ObjectProxies)
            {
                if (proxy.Obsolete) continue;
                if (proxy.Exposure == Grasshopper.Kernel.GH_Exposure.hidden) continue;

                var desc = proxy.Desc;
                if (string.IsNullOrEmpty(desc.Name) || string.IsNullOrEmpty(desc.Category)) continue;

                string cat = desc.Category;
                string sub = string.IsNullOrEmpty(desc.SubCategory) ? "General" : desc.SubCategory;

                if (!all.ContainsKey(cat)) all[cat] = new SortedDictionary<string, List<ComponentInfo>>();
                if (!all[cat].ContainsKey(sub)) all[cat][sub] = new List<ComponentInfo>();

                // User objects are recorded from their description alone and are never
                // instantiated, so they carry no ports or size.
                bool isUser = (proxy.Kind == Grasshopper.Kernel.GH_ObjectType.UserObject);

                var info = new ComponentInfo
                {
                    Name = desc.Name,
                    Description = desc.Description,
                    Category = cat,
                    SubCategory = sub,
                    ComponentGuid = proxy.Guid,
                    IsUserObject = isUser
                };

                if (isUser)
                {
                    userObjects++;
                    all[cat][sub].Add(info);
                    continue;
                }

                // An exception anywhere in instantiation or layout keeps whatever ports were
                // gathered so far. The entry is still added below with zero size.
                try
                {
                    var obj = proxy.CreateInstance();

                    if (obj is Grasshopper.Kernel.IGH_Component comp)
                    {
                        // Each param has its own try, so one failing param is left out and the I/O
                        // indexes of later params shift down by one in FormatComponent.
                        foreach (var param in comp.Params.Input)
                        {
                            try
                            {
                                info.Inputs.Add(new ParamInfo
                                {
                                    Name = param.Name,
                                    NickName = param.NickName,
                                    TypeName = SafeGetTypeName(param),
                                    Optional = param.Optional
                                });
                            }
                            catch { }
                        }

                        foreach (var param in comp.Params.Output)
                        {
                            try
                            {
                                info.Outputs.Add(new ParamInfo
                                {
                                    Name = param.Name,
                                    NickName = param.NickName,
                                    TypeName = SafeGetTypeName(param)
                                });
                            }
                            catch { }
                        }
                    }
                    else if (obj is Grasshopper.Kernel.IGH_Param paramObj)
                    {
                        // A standalone param is listed with the same port object as both its
                        // single input and its single output.
                        info.IsParam = true;
                        var singlePort = new ParamInfo
                        {
                            Name = paramObj.Name,
                            NickName = paramObj.NickName,
                            TypeName = SafeGetTypeName(paramObj)
                        };
                        info.Inputs.Add(singlePort);
                        info.Outputs.Add(singlePort);
                    }

                    // Attributes are created if missing, and the layout is expired and recomputed
                    // so Bounds holds a real size before it is read.
                    if (obj?.Attributes == null)
                        obj?.CreateAttributes();
                    obj?.Attributes?.ExpireLayout();
                    obj?.Attributes?.PerformLayout();
                    if (obj?.Attributes != null)
                    {
                        // Rounded up, so a width of 48.2 becomes 49.
                        info.Width = (int)Math.Ceiling(obj.Attributes.Bounds.Width);
                        info.Height = (int)Math.Ceiling(obj.Attributes.Bounds.Height);
                    }
                }
                catch { }

                all[cat][sub].Add(info);
            }

            PilotLog.Write("Scanner", $"Registry metadata loaded; {userObjects} user objects indexed without instantiation");
            return all;
        }

        private string SafeGetTypeName(Grasshopper.Kernel.IGH_Param param)
        {
            return ParamUtils.SafeGetTypeName(param);
        }

        /// <summary>
        /// A user object gets only its GUID and a fixed marker. For any other entry, for example
        /// inputs A (Number, optional) and B with output R at a size of 50x44, the result is
        /// "Name#&lt;guid&gt;[50x44](I0:A:Number?,I1:B:Number→O0:R:Number)". If either dimension is
        /// 0, the size token is left out.
        /// </summary>
        private static string FormatComponent(ComponentInfo component, string displayName)
        {
            if (component.IsUserObject)
            {
                return $"{displayName}#{component.ComponentGuid:D}[user-object;ports-unavailable]";
            }

            var inputs = component.Inputs.Select((param, index) => FormatParam(param, "I", index));
            var outputs = component.Outputs.Select((param, index) => FormatParam(param, "O", index));
            string portTokens = string.Join(",", inputs) + "→" + string.Join(",", outputs);

            string sizeToken = component.Width > 0 && component.Height > 0
                ? $"[{component.Width}x{component.Height}]"
                : "";

            return $"{displayName}#{component.ComponentGuid:D}{sizeToken}({portTokens})";
        }

        /// <summary>
        /// Builds a token in the form side, index, colon, label, colon, type. The label is the
        /// nickname, or the name when the nickname is blank. A blank type becomes "Any", and "?"
        /// marks an optional input.
        /// </summary>
        private static string FormatParam(ParamInfo param, string side, int index)
        {
            string nick = string.IsNullOrWhiteSpace(param.NickName) ? param.Name : param.NickName;
            string type = string.IsNullOrWhiteSpace(param.TypeName) ? "Any" : param.TypeName;
            string optional = param.Optional ? "?" : "";
            return $"{side}{index}:{nick}:{type}{optional}";
        }
    }
}
