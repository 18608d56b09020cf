/*
 * Moves script source text between Grasshopper script components and files on disk, and rebuilds a
 * component's input and output parameters. All of this goes through reflection against properties
 * and types looked up by name. Reading tries a fixed chain of properties (Text, Script,
 * ScriptSource.ScriptCode, Code, SourceCode), and writing tries a matching chain. Only the
 * ScriptSource route splits class-wrapped code into usings, the RunScript body and other members.
 * ExtractToFile and InjectFromFile wrap ReadCode and WriteCode with file I/O, and
 * ConfigureScriptParams picks an R8, R7 or generic parameter builder by runtime type name, to be
 * run before code is injected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PilotGH.Models;

namespace PilotGH.Core
{
    /// <summary>
    /// Profi-Level Code-Sync für Script-Komponenten (Boa, GhPython, RhinoCode/C#).
    /// Liest/schreibt wahres Quellcode-Feld via Reflection.
    /// </summary>
    public static class ScriptSync
    {
        /// <summary>
        /// Prüft ob die Komponente eine Script-Komponente ist (per Type-Name).
        /// </summary>
        public static bool IsScriptComponent(Grasshopper.Kernel.IGH_DocumentObject obj)
        {
            // FullName can be null for some constructed types, so the simple Name is used instead;
            // the tests below are case-sensitive substring matches on that string.
            var typeName = obj.GetType().FullName ?? obj.GetType().Name;
            // A single hit is enough for the object to count as a script component, so any type
            // whose name merely contains one of these markers qualifies, for example a class in a
            // RhinoCodePluginGH namespace with no other marker.
            return typeName.Contains("Script")
                || typeName.Contains("Python")
                || typeName.Contains("CSNET")
                || typeName.Contains("ScriptInstance")
                || typeName.Contains("ZuiPython")
                || typeName.Contains("RhinoCodePluginGH");  // RhinoCode/CS Script R8
        }

        /// <summary>
        /// Erkennt die Skriptsprache einer Komponente.
        /// </summary>
        public static ScriptLanguage DetectLanguage(Grasshopper.Kernel.IGH_DocumentObject obj)
        {
            // An empty string replaces a null FullName here, so every type-name test below fails
            // and detection falls through to the code-based guess.
            var typeName = obj.GetType().FullName ?? "";

            // Order matters: the Python test runs first, so a type name containing both Python and
            // CSharp is reported as Python.
            if (typeName.Contains("Python") || typeName.Contains("GhPython"))
                return ScriptLanguage.Python;

            if (typeName.Contains("CSNET") || typeName.Contains("CSharp")
                || typeName.Contains("CS_Script"))
                return ScriptLanguage.CSharp;

            // Any type name containing the capital letters VB lands here, but only after the
            // Python and C# tests have failed.
            if (typeName.Contains("VB"))
                return ScriptLanguage.VB;

            // Fallback: Sprache anhand von Code raten
            var code = ReadCode(obj);
            // ReadCode returns null when no known property yields text; then no guess is made and
            // the result is Unknown.
            if (code != null)
            {
                // Python markers win over C# markers, so code holding both "import math" and
                // "using System;" is classed as Python. These are plain substring tests and can
                // also hit text inside comments or string literals.
                if (code.Contains("import ") || code.Contains("def ") || code.Contains("ghenv"))
                    return ScriptLanguage.Python;
                // "void " with its space lets a bare method body be recognised as C# even when it
                // has no using or namespace lines.
                if (code.Contains("using ") || code.Contains("namespace ") || code.Contains("void "))
                    return ScriptLanguage.CSharp;
            }

            // ExtractToFile turns Unknown into a .txt file through GetExtension.
            return ScriptLanguage.Unknown;
        }

        /// <summary>
        /// Gibt die typische Dateiendung für eine Sprache.
        /// </summary>
        public static string GetExtension(ScriptLanguage lang)
        {
            // Maps each known language to the file suffix used by ExtractToFile; any other value,
            // including Unknown, gets .txt.
            switch (lang)
            {
                case ScriptLanguage.Python: return ".py";
                case ScriptLanguage.CSharp: return ".cs";
                case ScriptLanguage.VB:     return ".vb";
                default:                    return ".txt";
            }
        }

        /// <summary>
        /// Liest den Code-Text aus einer Script-Komponente.
        /// Probiert mehrere bekannte Property-Namen.
        /// </summary>
        public static string ReadCode(Grasshopper.Kernel.IGH_DocumentObject obj)
        {
            // A null component yields null rather than an exception, which both DetectLanguage and
            // ExtractToFile rely on.
            if (obj == null) return null;

            // Python (Grasshopper.Scripting): "Text"
            var code = TryGetInterfaceProperty(obj, "Text");
            // The interface lookup runs first because it also finds an explicitly implemented Text
            // property that a plain GetProperty call cannot see; the first non-null string stops
            // the search.
            if (code != null) return code;

            // GHPython legacy: "Script"
            code = TryGetProperty<string>(obj, "Script");
            // Each later source is tried only when every earlier one gave null; any non-null
            // string, even an empty one, ends the search.
            if (code != null) return code;

            // GHPython 1.0 (Rhino 7/8): "ScriptSource"
            var scriptSource = TryGetProperty<object>(obj, "ScriptSource");
            // ScriptSource is fetched as a plain object and then probed for a string ScriptCode,
            // so any type exposing those two names by reflection is read this way.
            if (scriptSource != null)
            {
                code = TryGetProperty<string>(scriptSource, "ScriptCode");
                if (code != null) return code;
            }

            // Alternative: Code-Property
            code = TryGetProperty<string>(obj, "Code");
            if (code != null) return code;

            // Fallback: SourceCode
            code = TryGetProperty<string>(obj, "SourceCode");
            if (code != null) return code;

            // Reached only when all five lookups came back null.
            return null;
        }

        /// <summary>
        /// Schreibt Code-Text in eine Script-Komponente.
        /// Probiert: Text (IScriptComponent), dann Script (GHPython legacy),
        /// dann ScriptSource.ScriptCode (GHPython/RhinoCode/CSharp), dann Code/SourceCode.
        /// </summary>
        public static bool WriteCode(Grasshopper.Kernel.IGH_DocumentObject obj, string code)
        {
            // Null component or null code returns false without logging; an empty code string is
            // still accepted and written.
            if (obj == null || code == null) return false;

            Log($"WriteCode: type={obj.GetType().FullName} codeLen={code.Length}");
            // Math.Min caps the preview at 200 characters, so short code is logged whole without a
            // Substring range error.
            Log("WriteCode: code preview: " + code.Substring(0, Math.Min(200, code.Length)) + "...");

            // Strategy 1: IScriptComponent.Text property (Python, R8.1+ RhinoCode)
            // Explicit interface implementations need IScriptComponent.Text, not Text
            if (TrySetInterfaceProperty(obj, "Text", code))
            {
                // Each successful strategy is followed by ExpireComponent so the component picks
                // up the new text; here the full code is written verbatim, with no R7 transform.
                Log("WriteCode: SUCCESS via IScriptComponent.Text (R8 path)");
                ExpireComponent(obj);
                return true;
            }
            Log("WriteCode: Strategy 1 (IScriptComponent.Text) — not available");

            // Strategy 2: direct Script property (GHPython legacy, Python)
            if (TrySetProperty(obj, "Script", code))
            {
                // Same contract as the first strategy: the full, untransformed text goes into
                // Script.
                Log("WriteCode: SUCCESS via Script property (Python path)");
                ExpireComponent(obj);
                return true;
            }
            Log("WriteCode: Strategy 2 (Script property) — not available");

            // Strategy 3: ScriptSource.ScriptCode (GHPython 1.0, RhinoCode/CS Script R8)
            var scriptSource = TryGetProperty<object>(obj, "ScriptSource");
            // ScriptSource is read with non-public lookup as well; the log records its runtime
            // type name, or NULL when absent.
            Log($"WriteCode: Strategy 3 — ScriptSource={scriptSource?.GetType().FullName ?? "NULL"}");
            // Only this strategy reshapes the code: TransformCodeForR7 splits class-wrapped code
            // into usings, the RunScript body and the remaining members, and each part is written
            // to its own ScriptSource property.
            if (scriptSource != null)
            {
                // R7 ScriptCode includes usings, CS Script class wrapper, and RunScript method.
                // R8 uses only the method body. Transform accordingly.
                var r7Code = TransformCodeForR7(code);
                // UsingCode is null whenever the transform used the code as-is, which this log
                // shows as length 0.
                Log($"WriteCode: R7 transform — usings={r7Code.UsingCode?.Length ?? 0} body={r7Code.ScriptCode?.Length ?? 0} additional={r7Code.AdditionalCode?.Length ?? 0}");
                Log("WriteCode: R7 body preview: " + r7Code.ScriptCode?.Substring(0, Math.Min(300, r7Code.ScriptCode?.Length ?? 0)) + "...");

                // Extract additional using statements — set as UsingCode on ScriptSource
                if (!string.IsNullOrEmpty(r7Code.UsingCode))
                {
                    // A missing or null UsingCode is treated as empty, so the merge below then
                    // starts from nothing.
                    var existingUsings = TryGetProperty<string>(scriptSource, "UsingCode") ?? "";
                    // Lines already in UsingCode are left out, so writing the same code again appends nothing.
                    var existingLines = new HashSet<string>(Array.ConvertAll(existingUsings.Split('\n'), l => l.Trim()));
                    // Lines are compared trimmed, so indentation or a trailing carriage return
                    // does not stop a match, and FilterNonStandardUsings then also drops the
                    // standard R7 usings. Example: existing "using System;" and new "using
                    // System;\nusing System.Linq;" leave only "using System.Linq;" to append.
                    var filtered = FilterNonStandardUsings(string.Join("\n",
                        Array.FindAll(r7Code.UsingCode.Split('\n'), l => !existingLines.Contains(l.Trim()))));
                    if (!string.IsNullOrEmpty(filtered))
                    {
                        // Existing text is kept and the new lines go after a newline, so when
                        // UsingCode was empty the result starts with a newline. The return value
                        // is not checked, so a failed write here does not stop the ScriptCode
                        // write.
                        TrySetProperty(scriptSource, "UsingCode", existingUsings.TrimEnd() + "\n" + filtered);
                        Log($"WriteCode: Appended non-standard usings: {filtered}");
                    }
                }

                // Set AdditionalCode (field declarations, helper methods) on ScriptSource
                if (r7Code.AdditionalCode != null)
                {
                    // AdditionalCode is replaced rather than merged, and it is left untouched when
                    // the transform found nothing outside RunScript.
                    TrySetProperty(scriptSource, "AdditionalCode", r7Code.AdditionalCode);
                    Log($"WriteCode: Set AdditionalCode ({r7Code.AdditionalCode.Length} chars)");
                }

                // ScriptCode is written last, so if this write fails the UsingCode and
                // AdditionalCode changes above stay on the ScriptSource while control moves on to
                // the Code/SourceCode fallback.
                if (TrySetProperty(scriptSource, "ScriptCode", r7Code.ScriptCode))
                {
                    // The read-back only feeds the log, with -1 meaning nothing could be read; it
                    // does not affect the return value.
                    var readBack = TryGetProperty<string>(scriptSource, "ScriptCode");
                    Log($"WriteCode: SUCCESS via ScriptSource.ScriptCode — verify read back={readBack?.Length ?? -1} chars");
                    ExpireComponent(obj);
                    return true;
                }
                else
                {
                    Log("WriteCode: ScriptSource.ScriptCode set FAILED");
                }
            }

            // Strategy 4: direct Code / SourceCode property on the component
            if (TrySetProperty(obj, "Code", code) || TrySetProperty(obj, "SourceCode", code))
            {
                Log("WriteCode: SUCCESS via Code/SourceCode property");
                ExpireComponent(obj);
                return true;
            }

            // Reached when neither Code nor SourceCode could be set; the || above tries SourceCode
            // only when the Code write failed. Only Strategy 3 can have changed anything on the
            // component by this point.
            Log("WriteCode: FAILED — no matching property found");
            return false;
        }

        /// <summary>
        /// Expires a component's solution so it recompiles/re-runs immediately.
        /// Must be called after text changes for the new script to take effect.
        /// </summary>
        private static void ExpireComponent(Grasshopper.Kernel.IGH_DocumentObject obj)
        {
            // Exceptions from expiry are logged and swallowed, so WriteCode still reports success
            // once the text has been set.
            try
            {
                // Only objects implementing IGH_ActiveObject are expired; other document objects
                // keep the new text with no expiry call.
                if (obj is Grasshopper.Kernel.IGH_ActiveObject activeObj)
                {
                    activeObj.ExpireSolution(false);
                }
            }
            catch (Exception ex)
            {
                Log("ExpireComponent error: " + ex.Message);
            }
        }

        /// <summary>
        /// Extrahiert den Code aus einer Komponente und schreibt ihn in eine Datei.
        /// Gibt den relativen Pfad zurück.
        /// </summary>
        public static string ExtractToFile(Grasshopper.Kernel.IGH_DocumentObject obj,
                                            string scriptsDir, string baseName)
        {
            // Components with no readable code or with empty code produce no file, and null tells
            // the caller so.
            var code = ReadCode(obj);
            if (string.IsNullOrEmpty(code))
                return null;

            // DetectLanguage may call ReadCode a second time when the type name gives no language
            // hint.
            var lang = DetectLanguage(obj);
            var ext = GetExtension(lang);

            // The base name is reduced to letters, digits, underscores and hyphens, so it cannot
            // add directory separators or dots to the path.
            var safe = SanitizeFileName(baseName);
            var fileName = safe + ext;
            // Example: baseName "Loft Curves" on a component detected as Python gives the file
            // name Loft_Curves.py inside scriptsDir.
            var fullPath = Path.Combine(scriptsDir, fileName);

            // Nur schreiben wenn Inhalt anders ist
            if (File.Exists(fullPath))
            {
                // Skipping an identical write leaves the file and its timestamp alone on repeated
                // extraction. The comparison is exact, so a difference in line endings alone still
                // counts as a change.
                var existing = File.ReadAllText(fullPath);
                if (existing == code)
                    return "scripts/" + fileName;
            }

            // CreateDirectory does nothing if the folder already exists, and creates missing
            // parent folders otherwise.
            Directory.CreateDirectory(scriptsDir);
            // WriteAllText replaces any existing file content entirely.
            File.WriteAllText(fullPath, code);

            // Both return points build the path the same way, with the literal "scripts/" prefix
            // whatever the name of scriptsDir.
            return "scripts/" + fileName;
        }

        /// <summary>
        /// Liest Code aus einer Datei und schreibt ihn in die Komponente.
        /// </summary>
        public static bool InjectFromFile(Grasshopper.Kernel.IGH_DocumentObject obj,
                                            string workspacePath, string relativeFilePath)
        {
            // Only the relative path is checked for null or empty here; workspacePath goes into
            // Path.Combine as given.
            if (string.IsNullOrEmpty(relativeFilePath)) return false;

            // Path.Combine returns relativeFilePath unchanged when it is rooted, so an absolute
            // path ignores workspacePath.
            var fullPath = Path.Combine(workspacePath, relativeFilePath);
            if (!File.Exists(fullPath))
            {
                Log($"InjectFromFile: file not found: {fullPath}");
                return false;
            }

            var code = File.ReadAllText(fullPath);
            // An empty file is refused, so injecting from a file never clears a component's code.
            if (string.IsNullOrEmpty(code))
            {
                Log($"InjectFromFile: file is empty: {fullPath}");
                return false;
            }

            Log($"InjectFromFile: injecting {code.Length} chars from {relativeFilePath}");
            // WriteCode picks the target property and any R7 reshaping; its success flag is the
            // result here.
            return WriteCode(obj, code);
        }

        /// <summary>
        /// Configures a script component's input/output parameters to match the requested types.
        /// Call this BEFORE InjectFromFile since the code compilation depends on parameter types.
        /// inputs/outputs are lists of {name, type} where type can be: point3d, curve, surface,
        /// brep, mesh, vector3d, plane, line, circle, arc, float, integer, boolean, text.
        /// </summary>
        public static void ConfigureScriptParams(Grasshopper.Kernel.IGH_DocumentObject obj,
            List<ScriptParam> inputs, List<ScriptParam> outputs)
        {
            if (obj == null) return;
            // Only IGH_Component instances have parameter lists to rebuild; any other object
            // returns with no effect.
            var comp = obj as Grasshopper.Kernel.IGH_Component;
            if (comp == null) return;

            bool hasInputs = inputs != null && inputs.Count > 0;
            bool hasOutputs = outputs != null && outputs.Count > 0;
            // With neither list given, existing parameters stay as they are; when only one list is
            // given, only that side is rebuilt.
            if (!hasInputs && !hasOutputs) return;

            // The R8 builder is tried first, then the R7 builder, each only when the type name
            // matches. Either one returning false falls through to the generic builder below,
            // which then rebuilds whatever the failed attempt left behind.
            Log($"ConfigureScriptParams: {inputs?.Count ?? 0} inputs, {outputs?.Count ?? 0} outputs");

            // Rhino 8 CS Scripting (RhinoCodePluginGH)
            if ((obj.GetType().FullName?.Contains("RhinoCodePluginGH") ?? false)
                && TryConfigureRhino8Params(comp, inputs, outputs))
                return;

            // Rhino 7 CS Scripting (GhCs)
            if ((obj.GetType().FullName?.Contains("Component_CSNET_Script") ?? false)
                && TryConfigureR7ScriptParams(comp, inputs, outputs))
                return;

            // GHPython (Grasshopper.Scripting) + fallback
            try
            {
                // ── Configure inputs ──
                if (hasInputs)
                {
                    // Remove existing input params
                    while (comp.Params.Input.Count > 0)
                        comp.Params.UnregisterInputParameter(comp.Params.Input[comp.Params.Input.Count - 1], true);

                    // Parameters are added in list order, so the component's input order follows
                    // the inputs list. CreateParamByType picks a typed parameter class, and an
                    // unknown or null type gives a generic object parameter.
                    foreach (var p in inputs)
                    {
                        var param = CreateParamByType(p.Type, p.Name);
                        comp.Params.RegisterInputParam(param);
                        Log($"  Added input: {p.Name} ({p.Type ?? "generic"})");
                    }
                }

                // ── Configure outputs ──
                if (hasOutputs)
                {
                    // Remove existing output params (always rename/retype ALL outputs to match GhJSON)
                    while (comp.Params.Output.Count > 0)
                        comp.Params.UnregisterOutputParameter(comp.Params.Output[comp.Params.Output.Count - 1], true);

                    // Outputs are always generic object parameters whatever type was requested;
                    // the requested type appears only in the log.
                    foreach (var p in outputs)
                    {
                        var param = new Grasshopper.Kernel.Parameters.Param_GenericObject();
                        param.Name = p.Name;
                        param.NickName = p.Name;
                        param.Access = Grasshopper.Kernel.GH_ParamAccess.item;
                        comp.Params.RegisterOutputParam(param);
                        Log($"  Added output: {p.Name} (generic, requested={p.Type ?? "none"})");
                    }
                }

                // Trigger component to recognize new params
                comp.Params.OnParametersChanged();
                // OnParametersChanged runs once after both sides are rebuilt; the layout is
                // expired only when attributes exist, since a component may have none yet.
                if (comp.Attributes != null)
                    comp.Attributes.ExpireLayout();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failure part-way can leave some parameters
                // removed and others not yet added.
                Log("ConfigureScriptParams error: " + ex.Message);
            }
        }

        #region R7 Script Component Parameter Configuration

        /// <summary>
        /// Configures R7 Script component (GhCs) inputs/outputs using Param_ScriptVariable.
        /// R7 script components by default have NO inputs — they generate them on-demand.
        /// We must explicitly create them BEFORE writing the ScriptCode.
        /// </summary>
        private static bool TryConfigureR7ScriptParams(Grasshopper.Kernel.IGH_Component comp,
            List<ScriptParam> inputs, List<ScriptParam> outputs)
        {
            // Unlike the generic path, every parameter here is a Param_ScriptVariable; input types
            // are carried only as type hints, and outputs carry none.
            try
            {
                // The R7 parameter type is referenced directly at compile time, unlike the R8
                // type, which is only found by name at run time.
                var spvType = typeof(Grasshopper.Kernel.Parameters.Param_ScriptVariable);
                Log($"ConfigureR7ScriptParams: using {spvType.FullName}");

                bool hasInputs = inputs != null && inputs.Count > 0;
                bool hasOutputs = outputs != null && outputs.Count > 0;

                // ── Configure inputs ──
                if (hasInputs)
                {
                    // Remove existing input params
                    while (comp.Params.Input.Count > 0)
                        comp.Params.UnregisterInputParameter(comp.Params.Input[comp.Params.Input.Count - 1], true);

                    // Each input gets item access; SetR7TypeHint leaves the default hint when the
                    // type name is empty or not in its table.
                    foreach (var p in inputs)
                    {
                        var param = new Grasshopper.Kernel.Parameters.Param_ScriptVariable();
                        param.Name = p.Name;
                        param.NickName = p.Name;
                        param.Access = Grasshopper.Kernel.GH_ParamAccess.item;

                        SetR7TypeHint(param, p.Type);

                        comp.Params.RegisterInputParam(param);
                        Log($"  Added R7 input: {p.Name} (ScriptVariable, hint={p.Type ?? "none"})");
                    }
                }

                // ── Configure outputs ──
                if (hasOutputs)
                {
                    // Outputs get names and item access only; no type hint is set on them.
                    while (comp.Params.Output.Count > 0)
                        comp.Params.UnregisterOutputParameter(comp.Params.Output[comp.Params.Output.Count - 1], true);

                    foreach (var p in outputs)
                    {
                        var param = new Grasshopper.Kernel.Parameters.Param_ScriptVariable();
                        param.Name = p.Name;
                        param.NickName = p.Name;
                        param.Access = Grasshopper.Kernel.GH_ParamAccess.item;
                        comp.Params.RegisterOutputParam(param);
                        Log($"  Added R7 output: {p.Name} (ScriptVariable)");
                    }
                }

                comp.Params.OnParametersChanged();
                if (comp.Attributes != null)
                    comp.Attributes.ExpireLayout();

                // True stops ConfigureScriptParams from trying the generic path; false comes back
                // only when something above throws.
                return true;
            }
            catch (Exception ex)
            {
                Log("ConfigureR7ScriptParams error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets a TypeHint on a Param_ScriptVariable for R7 scripts.
        /// Maps GhJSON type names to R7 hint instances.
        /// </summary>
        private static void SetR7TypeHint(Grasshopper.Kernel.Parameters.Param_ScriptVariable param, string typeName)
        {
            // An empty or null type name leaves the parameter's hint as it is.
            if (string.IsNullOrEmpty(typeName)) return;
            try
            {
                Grasshopper.Kernel.Parameters.IGH_TypeHint hint = null;
                // ToLowerInvariant makes matching case-insensitive, so "Point3D" and "point3d"
                // pick the same hint.
                switch (typeName?.ToLowerInvariant())
                {
                    case "double":  case "number":  case "float":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_DoubleHint_CS();
                        break;
                    case "int":     case "integer":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_IntegerHint_CS();
                        break;
                    case "boolean": case "bool":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_BooleanHint_CS();
                        break;
                    case "string":  case "text":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_StringHint_CS();
                        break;
                    case "point":  case "point3d":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_Point3dHint();
                        break;
                    case "vector": case "vector3d":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_Vector3dHint();
                        break;
                    case "plane":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_PlaneHint();
                        break;
                    case "line":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_LineHint();
                        break;
                    case "circle":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_CircleHint();
                        break;
                    case "arc":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_ArcHint();
                        break;
                    case "curve":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_CurveHint();
                        break;
                    case "surface":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_SurfaceHint();
                        break;
                    case "brep":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_BrepHint();
                        break;
                    case "mesh":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_MeshHint();
                        break;
                    case "colour": case "color":
                        // Colour hint type is looked up by name
                        try
                        {
                            // The colour hint type is looked up by two candidate names in the
                            // assembly that holds GH_DoubleHint_CS, and the first one found is
                            // instantiated; if neither exists or creation throws, no hint is set.
                            var colourHint = typeof(Grasshopper.Kernel.Parameters.Hints.GH_DoubleHint_CS)
                                .Assembly.GetType("Grasshopper.Kernel.Parameters.Hints.GH_ColorHint_CS")
                                ?? typeof(Grasshopper.Kernel.Parameters.Hints.GH_DoubleHint_CS)
                                .Assembly.GetType("Grasshopper.Kernel.Parameters.Hints.GH_ColourHint");
                            if (colourHint != null)
                                hint = Activator.CreateInstance(colourHint) as Grasshopper.Kernel.Parameters.IGH_TypeHint;
                        }
                        catch { }
                        break;
                    case "transform":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_TransformHint();
                        break;
                    case "geometry": case "geometrybase":
                        hint = new Grasshopper.Kernel.Parameters.Hints.GH_GeometryBaseHint();
                        break;
                }
                // Names outside the switch leave hint null, so the parameter keeps whatever hint
                // it already had.
                if (hint != null)
                {
                    param.TypeHint = hint;
                    Log($"    R7 TypeHint({typeName}): {hint.TypeName}");
                }
            }
            catch (Exception ex)
            {
                Log($"    R7 TypeHint error: {ex.Message}");
            }
        }

        #endregion

        #region Rhino 8 Script Component Parameter Configuration

        /// <summary>
        /// Cached result of the assembly scan; null both before the first scan and after a scan
        /// that found nothing.
        /// </summary>
        static Type _svpType;
        /// <summary>
        /// Set before scanning, so a completed scan is not repeated even when it failed; an
        /// assembly loaded after a failed scan is therefore not seen by later calls.
        /// </summary>
        static bool _svpTypeSearched;

        static Type FindScriptVariableParamType()
        {
            if (_svpTypeSearched) return _svpType;
            _svpTypeSearched = true;
            // Only assemblies already loaded into the current AppDomain whose simple name is
            // exactly RhinoCodePluginGH are searched.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name != "RhinoCodePluginGH") continue;
                // The type is looked up by its full name inside that assembly, and the loop stops
                // at the first assembly that has it.
                _svpType = asm.GetType("RhinoCodePluginGH.Parameters.ScriptVariableParam");
                if (_svpType != null)
                {
                    Log($"Found ScriptVariableParam in {asm.GetName().Name}");
                    break;
                }
            }
            if (_svpType == null)
                Log("ScriptVariableParam type not found in loaded assemblies");
            return _svpType;
        }

        /// <summary>
        /// Configures Rhino 8 CS Script (ScriptVariableParam) inputs/outputs.
        /// </summary>
        static bool TryConfigureRhino8Params(Grasshopper.Kernel.IGH_Component comp,
            List<ScriptParam> inputs, List<ScriptParam> outputs)
        {
            // Without the R8 parameter type this builder returns false before touching the
            // component, letting the caller move on to the next path.
            var svpType = FindScriptVariableParamType();
            if (svpType == null) return false;

            Log("ConfigureRhino8Params: using ScriptVariableParam");
            try
            {
                bool hasInputs = inputs != null && inputs.Count > 0;
                bool hasOutputs = outputs != null && outputs.Count > 0;

                if (hasInputs)
                {
                    while (comp.Params.Input.Count > 0)
                        comp.Params.UnregisterInputParameter(comp.Params.Input[comp.Params.Input.Count - 1], true);

                    // If any parameter cannot be created the method returns false mid-way, after
                    // the existing inputs were already removed and some new ones possibly added.
                    foreach (var p in inputs)
                    {
                        var param = CreateScriptVariableParam(svpType, p.Name, p.Type);
                        if (param == null) return false;
                        comp.Params.RegisterInputParam(param);
                        Log($"  Added R8 input: {p.Name} (hint={p.Type ?? "none"})");
                    }
                }

                if (hasOutputs)
                {
                    while (comp.Params.Output.Count > 0)
                        comp.Params.UnregisterOutputParameter(comp.Params.Output[comp.Params.Output.Count - 1], true);

                    foreach (var p in outputs)
                    {
                        var param = CreateScriptVariableParam(svpType, p.Name, p.Type);
                        if (param == null) return false;
                        comp.Params.RegisterOutputParam(param);
                        Log($"  Added R8 output: {p.Name} (hint={p.Type ?? "none"})");
                    }
                }

                // VariableParameterMaintenance is looked up on the component's runtime type,
                // public or not, and invoked only if present, so components without it still get
                // the OnParametersChanged call below.
                var varParamMethod = comp.GetType()
                    .GetMethod("VariableParameterMaintenance",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (varParamMethod != null)
                {
                    // No arguments are passed, so only a parameterless method can run; an
                    // exception here goes to the catch and the method returns false.
                    varParamMethod.Invoke(comp, null);
                    Log("  Called VariableParameterMaintenance()");
                }

                comp.Params.OnParametersChanged();
                if (comp.Attributes != null)
                    comp.Attributes.ExpireLayout();

                return true;
            }
            catch (Exception ex)
            {
                Log("ConfigureRhino8Params error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates a ScriptVariableParam with optional TypeHint and CreateAttributes().
        /// </summary>
        static Grasshopper.Kernel.IGH_Param CreateScriptVariableParam(Type svpType, string name, string typeName)
        {
            try
            {
                // The type is built through a constructor taking the name as its single argument;
                // if no such constructor exists Activator throws and the catch below returns null.
                var param = Activator.CreateInstance(svpType, new object[] { name }) as Grasshopper.Kernel.IGH_Param;
                if (param == null) { Log($"  CreateScriptVariableParam: Activator returned null for '{name}'"); return null; }

                param.NickName = name;
                param.Access = Grasshopper.Kernel.GH_ParamAccess.item;

                // The hint is selected before CreateAttributes runs, so the attributes are built
                // with that hint already in place.
                TrySetTypeHint(param, typeName);

                // CreateAttributes() sets up TypeHintAttribute's hint boxes
                try
                {
                    // Only a public parameterless CreateAttributes on the type is called, if one
                    // exists; a failure here is logged and the parameter is still returned.
                    var createAttrMethod = svpType.GetMethod("CreateAttributes",
                        BindingFlags.Instance | BindingFlags.Public,
                        null, Type.EmptyTypes, null);
                    createAttrMethod?.Invoke(param, null);
                }
                catch (Exception ex) { Log($"CreateAttributes error: {ex.Message}"); }

                return param;
            }
            catch (Exception ex)
            {
                Log($"  CreateScriptVariableParam error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sets the TypeHints on a param via reflection.
        /// </summary>
        static void TrySetTypeHint(Grasshopper.Kernel.IGH_Param param, string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return;
            try
            {
                // TypeHints is found on the runtime type by reflection; when it is absent or null
                // the parameter keeps its default hint.
                var typeHintsProp = param.GetType().GetProperty("TypeHints",
                    BindingFlags.Instance | BindingFlags.Public);
                if (typeHintsProp == null) return;

                var typeHints = typeHintsProp.GetValue(param);
                if (typeHints == null) return;

                // Try Select(Type) first
                var netType = MapTypeNameToNetType(typeName);
                // Select(Type) is preferred. MapTypeNameToNetType and MapTypeNameToHintString
                // accept exactly the same names, so the string fallback below is reached only when
                // TypeHints has no Select(Type) method.
                if (netType != null)
                {
                    var selectMethod = typeHints.GetType().GetMethod("Select",
                        BindingFlags.Instance | BindingFlags.Public, null,
                        new[] { typeof(Type) }, null);
                    if (selectMethod != null)
                    {
                        selectMethod.Invoke(typeHints, new object[] { netType });
                        // Returning here means the string form is never applied on top of a
                        // successful type selection.
                        Log($"    TypeHint({typeName}): {netType.Name}");
                        return;
                    }
                }

                // Fallback: Select(string)
                var hintStr = MapTypeNameToHintString(typeName);
                if (hintStr != null)
                {
                    var selectStr = typeHints.GetType().GetMethod("Select",
                        BindingFlags.Instance | BindingFlags.Public, null,
                        new[] { typeof(string) }, null);
                    if (selectStr != null)
                    {
                        selectStr.Invoke(typeHints, new object[] { hintStr });
                        Log($"    TypeHint({typeName}): '{hintStr}'");
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"    TypeHint error: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps the same lower-cased names as SetR7TypeHint to .NET types; null for anything else,
        /// including a null name.
        /// </summary>
        static Type MapTypeNameToNetType(string typeName)
        {
            switch (typeName?.ToLowerInvariant())
            {
                case "double": case "number": case "float":   return typeof(double);
                case "int": case "integer":                    return typeof(int);
                case "boolean": case "bool":                   return typeof(bool);
                case "string": case "text":                    return typeof(string);
                case "point": case "point3d":                  return typeof(Rhino.Geometry.Point3d);
                case "vector": case "vector3d":                return typeof(Rhino.Geometry.Vector3d);
                case "plane":                                  return typeof(Rhino.Geometry.Plane);
                case "line":                                   return typeof(Rhino.Geometry.Line);
                case "circle":                                 return typeof(Rhino.Geometry.Circle);
                case "arc":                                    return typeof(Rhino.Geometry.Arc);
                case "curve":                                  return typeof(Rhino.Geometry.Curve);
                case "surface":                                return typeof(Rhino.Geometry.Surface);
                case "brep":                                   return typeof(Rhino.Geometry.Brep);
                case "mesh":                                   return typeof(Rhino.Geometry.Mesh);
                case "colour": case "color":                   return typeof(System.Drawing.Color);
                case "transform":                              return typeof(Rhino.Geometry.Transform);
                case "geometry": case "geometrybase":          return typeof(Rhino.Geometry.GeometryBase);
                default:                                       return null;
            }
        }

        /// <summary>
        /// String form of the same mapping, used only when TypeHints lacks Select(Type); the
        /// number, integer, boolean and text cases use the short names float, int, bool and str
        /// rather than .NET type names.
        /// </summary>
        static string MapTypeNameToHintString(string typeName)
        {
            switch (typeName?.ToLowerInvariant())
            {
                case "double": case "number": case "float":   return "float";
                case "int": case "integer":                    return "int";
                case "boolean": case "bool":                   return "bool";
                case "string": case "text":                    return "str";
                case "point": case "point3d":                  return "Point3d";
                case "vector": case "vector3d":                return "Vector3d";
                case "plane":                                  return "Plane";
                case "line":                                   return "Line";
                case "circle":                                 return "Circle";
                case "arc":                                    return "Arc";
                case "curve":                                  return "Curve";
                case "surface":                                return "Surface";
                case "brep":                                   return "Brep";
                case "mesh":                                   return "Mesh";
                case "colour": case "color":                   return "Color";
                case "transform":                              return "Transform";
                case "geometry": case "geometrybase":          return "GeometryBase";
                default:                                       return null;
            }
        }

        #endregion

        #region Parameter Creation by Type Name

        /// <summary>
        /// Maps GhJSON type names (from planner JSON) to C# Param classes.
        /// GhJSON types: point3d, curve, surface, brep, mesh, vector3d, plane, line, circle, arc,
        ///               float, integer, boolean, text, colour, number, geometry
        /// </summary>
        static Grasshopper.Kernel.IGH_Param CreateParamByType(string typeName, string name)
        {
            // Chooses a concrete Grasshopper parameter class for the generic path; a null or
            // unlisted name falls to the default and gives a generic object parameter.
            Grasshopper.Kernel.IGH_Param param;

            // typeName?.ToLowerInvariant() turns a null name into a null switch value, which
            // matches no case and reaches default.
            switch (typeName?.ToLowerInvariant())
            {
                case "point3d":
                case "point":
                    param = new Grasshopper.Kernel.Parameters.Param_Point();
                    break;
                case "curve":
                    param = new Grasshopper.Kernel.Parameters.Param_Curve();
                    break;
                case "surface":
                    param = new Grasshopper.Kernel.Parameters.Param_Surface();
                    break;
                case "brep":
                    param = new Grasshopper.Kernel.Parameters.Param_Brep();
                    break;
                case "mesh":
                    param = new Grasshopper.Kernel.Parameters.Param_Mesh();
                    break;
                case "vector3d":
                case "vector":
                    param = new Grasshopper.Kernel.Parameters.Param_Vector();
                    break;
                case "plane":
                    param = new Grasshopper.Kernel.Parameters.Param_Plane();
                    break;
                case "line":
                    param = new Grasshopper.Kernel.Parameters.Param_Line();
                    break;
                case "circle":
                    param = new Grasshopper.Kernel.Parameters.Param_Circle();
                    break;
                case "arc":
                    param = new Grasshopper.Kernel.Parameters.Param_Arc();
                    break;
                case "integer":
                case "int":
                    param = new Grasshopper.Kernel.Parameters.Param_Integer();
                    break;
                case "float":
                case "double":
                case "number":
                    param = new Grasshopper.Kernel.Parameters.Param_Number();
                    break;
                case "boolean":
                case "bool":
                    param = new Grasshopper.Kernel.Parameters.Param_Boolean();
                    break;
                case "text":
                case "string":
                    param = new Grasshopper.Kernel.Parameters.Param_String();
                    break;
                case "color":
                case "colour":
                    param = new Grasshopper.Kernel.Parameters.Param_Colour();
                    break;
                case "transform":
                    param = new Grasshopper.Kernel.Parameters.Param_Transform();
                    break;
                case "geometry":
                case "geometrybase":
                    param = new Grasshopper.Kernel.Parameters.Param_Geometry();
                    break;
                default:
                    param = new Grasshopper.Kernel.Parameters.Param_GenericObject();
                    break;
            }

            // Name and NickName are both set to the requested name, and every parameter gets item
            // access whatever its type.
            param.Name = name;
            param.NickName = name;
            param.Access = Grasshopper.Kernel.GH_ParamAccess.item;

            return param;
        }

        /// <summary>
        /// Filters out standard GH namespace using statements from UsingCode.
        /// Returns only non-standard usings (e.g. Microsoft.Office.Interop.Excel) or null.
        /// </summary>
        static string FilterNonStandardUsings(string usingCode)
        {
            // Returns null rather than an empty string when nothing remains, which WriteCode
            // checks with IsNullOrEmpty before appending.
            if (string.IsNullOrEmpty(usingCode)) return null;

            var nonStandard = new System.Text.StringBuilder();
            foreach (var line in usingCode.Split('\n'))
            {
                // Trim already removes a trailing carriage return along with other whitespace;
                // blank lines are then skipped.
                var trimmed = line.Trim().TrimEnd('\r');
                if (string.IsNullOrEmpty(trimmed)) continue;
                // Comparison is exact and ordinal against the default set, so "using System.Linq;"
                // is kept while "using System;" is dropped; a default written with extra spaces,
                // such as "using  System;", is kept as well.
                if (!_r7DefaultUsings.Contains(trimmed))
                    nonStandard.AppendLine(trimmed);
            }

            // AppendLine leaves a trailing newline, which the final Trim removes.
            var result = nonStandard.ToString().Trim();
            return string.IsNullOrEmpty(result) ? null : result;
        }

        /// <summary>
        /// Usings treated as already present in an R7 script; matched by exact ordinal string,
        /// after trimming, in FilterNonStandardUsings.
        /// </summary>
        static readonly HashSet<string> _r7DefaultUsings = new HashSet<string>(StringComparer.Ordinal)
        {
            "using System;",
            "using System.Collections;",
            "using System.Collections.Generic;",
            "using Rhino;",
            "using Rhino.Geometry;",
            "using Grasshopper;",
            "using Grasshopper.Kernel;",
            "using Grasshopper.Kernel.Data;",
            "using Grasshopper.Kernel.Types;"
        };

        /// <summary>
        /// Carries the three pieces WriteCode sends to ScriptSource; UsingCode and AdditionalCode
        /// stay null whenever the transform returns the code unsplit.
        /// </summary>
        struct R7CodeParts
        {
            public string UsingCode;
            public string ScriptCode;
            public string AdditionalCode;
        }

        /// <summary>
        /// Transforms R8-style code (method-only body) into R7 ScriptCode format:
        /// extracts using statements and dedents method body so R7's SpliceMethods
        /// can correctly re-indent them.
        /// </summary>
        static R7CodeParts TransformCodeForR7(string code)
        {
            // Null becomes an empty ScriptCode, so callers never receive a null ScriptCode.
            if (string.IsNullOrEmpty(code))
                return new R7CodeParts { ScriptCode = code ?? "" };

            // Detect R7/CS Script style wrapper (GH_ScriptInstance class with RunScript)
            if (!code.Contains("GH_ScriptInstance") && !code.Contains("Script_Instance"))
            {
                // Code with neither marker, such as a bare method body, goes into ScriptCode
                // unchanged with no usings split off.
                Log("TransformCodeForR7: not SDK-mode, using as-is");
                return new R7CodeParts { ScriptCode = code };
            }

            // Any exception falls back to the whole input as ScriptCode, as do the unmatched cases
            // below.
            try
            {
                // Find first "class " keyword
                var classIdx = code.IndexOf("class ");
                // The first "class " in the text is taken as the wrapper's declaration, and usings
                // are collected only from the text before it.
                if (classIdx < 0)
                    return new R7CodeParts { ScriptCode = code };

                // Extract using statements before the class declaration
                var usingSb = new System.Text.StringBuilder();
                var preClass = code.Substring(0, classIdx);
                foreach (var rawLine in preClass.Split('\n'))
                {
                    var line = rawLine.Trim();
                    // Only whole trimmed lines that start with "using " and end with a semicolon
                    // are collected; a using statement spread over several lines is not.
                    if (line.StartsWith("using ") && line.EndsWith(";"))
                        usingSb.AppendLine(line);
                }

                // Find class opening brace
                var braceStart = code.IndexOf('{', classIdx);
                if (braceStart < 0)
                    return new R7CodeParts { ScriptCode = code };

                // Find matching closing brace by tracking depth
                int depth = 1;
                // Depth starts at 1 for the brace already found and counts every { and } after it,
                // stopping when it returns to 0 at the class's closing brace.
                int classEnd = -1;
                for (int i = braceStart + 1; i < code.Length; i++)
                {
                    if (code[i] == '{') depth++;
                    else if (code[i] == '}')
                    {
                        depth--;
                        if (depth == 0) { classEnd = i; break; }
                    }
                }
                // An unbalanced brace count leaves classEnd at -1, and the input is returned
                // whole.
                if (classEnd < 0)
                    return new R7CodeParts { ScriptCode = code };

                // Get class body (between { and })
                var classBody = code.Substring(braceStart + 1, classEnd - braceStart - 1);
                // Only leading and trailing line breaks are trimmed, not spaces, so the first line
                // keeps its indentation for Dedent to measure.
                classBody = classBody.Trim('\r', '\n');
                // Dedent: remove common leading whitespace from all lines
                classBody = Dedent(classBody);

                // Find RunScript method in class body (may have leading whitespace)
                int runScriptStart = FindRunScriptMethod(classBody);
                // Without a RunScript method the usings are still split out, but the whole
                // dedented class body becomes ScriptCode and AdditionalCode stays null.
                if (runScriptStart < 0)
                {
                    Log("TransformCodeForR7: RunScript not found in class body, using whole body");
                    return new R7CodeParts
                    {
                        UsingCode = usingSb.ToString().TrimEnd(),
                        ScriptCode = classBody
                    };
                }

                // Find opening brace of RunScript
                var rsBrace = classBody.IndexOf('{', runScriptStart);
                // These two fallbacks return the original full text, not the class body.
                if (rsBrace < 0)
                    return new R7CodeParts { ScriptCode = code };

                // Find matching closing brace for RunScript
                depth = 1;
                // The same brace-depth walk as for the class is reused on the class body to find
                // RunScript's closing brace.
                int rsEnd = -1;
                for (int i = rsBrace + 1; i < classBody.Length; i++)
                {
                    if (classBody[i] == '{') depth++;
                    else if (classBody[i] == '}')
                    {
                        depth--;
                        if (depth == 0) { rsEnd = i; break; }
                    }
                }
                if (rsEnd < 0)
                    return new R7CodeParts { ScriptCode = code };

                // Extract RunScript body and dedent
                var rsBody = classBody.Substring(rsBrace + 1, rsEnd - rsBrace - 1);
                // Example: for a class body holding "private void RunScript(object x, ref object
                // a)\n{\n    a = x;\n}", rsBody starts as "\n    a = x;\n", which the trim and
                // Dedent reduce to "a = x;".
                rsBody = rsBody.Trim('\r', '\n');
                rsBody = Dedent(rsBody);

                // Extract everything outside RunScript (class body, before + after)
                var beforeRunScript = classBody.Substring(0, runScriptStart).Trim('\r', '\n');
                // Everything before the RunScript declaration line and after its closing brace is
                // kept as members, joined by a blank line. Example: a field "int count = 0;"
                // before RunScript and nothing after gives "int count = 0;\n\n", which the trim
                // below turns into "int count = 0;".
                var afterRunScript = classBody.Substring(rsEnd + 1).Trim('\r', '\n');
                var additionalCode = afterRunScript;
                if (!string.IsNullOrWhiteSpace(beforeRunScript))
                    additionalCode = beforeRunScript + "\n\n" + additionalCode;
                additionalCode = additionalCode.Trim('\r', '\n');

                Log($"TransformCodeForR7: usings={usingSb.Length} body={rsBody.Length} additional={additionalCode.Length}");
                // Whitespace-only leftovers become null, so WriteCode does not overwrite
                // AdditionalCode with blanks.
                return new R7CodeParts
                {
                    UsingCode = usingSb.ToString().TrimEnd(),
                    ScriptCode = rsBody,
                    AdditionalCode = string.IsNullOrWhiteSpace(additionalCode) ? null : additionalCode
                };
            }
            catch (Exception ex)
            {
                Log($"TransformCodeForR7 error: {ex.Message}");
                return new R7CodeParts { ScriptCode = code };
            }
        }

        /// <summary>
        /// Finds the start of the RunScript method within classBody.
        /// Returns the index of the first character of the method declaration (after any comment,
        /// work backwards to the start of the line), or -1 if not found.
        /// </summary>
        static int FindRunScriptMethod(string classBody)
        {
            // Scans each occurrence of RunScript in order and accepts the first one followed,
            // after optional whitespace, by an opening parenthesis; a mention such as "// calls
            // RunScript later" is skipped.
            var searchStart = 0;
            while (true)
            {
                var rsIdx = classBody.IndexOf("RunScript", searchStart, StringComparison.Ordinal);
                if (rsIdx < 0) return -1;

                // Check for "(" immediately after "RunScript" (optional whitespace)
                var afterName = rsIdx + "RunScript".Length;
                while (afterName < classBody.Length && char.IsWhiteSpace(classBody[afterName]))
                    afterName++;
                if (afterName < classBody.Length && classBody[afterName] == '(')
                {
                    // Found it — work backwards to line start (remove leading whitespace)
                    var lineStart = rsIdx;
                    // Find the beginning of this line
                    var prevNewline = classBody.Substring(0, rsIdx).TrimEnd().LastIndexOf('\n');
                    // The text before the name is trimmed at its end first, so when RunScript
                    // opens a line of its own the newline before it is removed and the start moves
                    // back to the previous line. When modifiers precede it on the same line, the
                    // start is that line's first character.
                    if (prevNewline >= 0)
                        lineStart = prevNewline + 1;
                    else
                        lineStart = 0;
                    return lineStart;
                }
                // Moving one past the last hit guarantees progress, so the loop ends with -1 once
                // no call-like occurrence remains.
                searchStart = rsIdx + 1;
            }
        }

        /// <summary>
        /// Removes common leading whitespace from all non-empty lines.
        /// Used when extracting method bodies from wrapped code so R7's re-indentation works correctly.
        /// </summary>
        static string Dedent(string text)
        {
            // Lines are split on '\n' only, so carriage returns stay at line ends and pass through
            // to the output.
            var lines = text.Split('\n');
            // Find minimum indentation (count leading spaces; tabs count as 4 spaces)
            var minIndent = int.MaxValue;
            // Blank and whitespace-only lines are ignored when measuring; on every other line
            // leading spaces count 1 and tabs count 4 until the first other character.
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                int spaces = 0;
                foreach (var c in line)
                {
                    if (c == ' ') spaces++;
                    else if (c == '\t') spaces += 4;
                    else break;
                }
                if (spaces < minIndent) minIndent = spaces;
            }
            // Nothing is stripped when some line starts flush or every line is blank; the text is
            // then returned untouched, without the trailing trim below.
            if (minIndent == 0 || minIndent == int.MaxValue) return text;

            // Remove minIndent spaces from each line (or up to the line's indentation if shorter)
            var sb = new System.Text.StringBuilder();
            foreach (var line in lines)
            {
                // Blank lines come out empty, losing any whitespace they held.
                if (string.IsNullOrWhiteSpace(line))
                {
                    sb.AppendLine();
                    continue;
                }
                int removed = 0;
                int resultStart = 0;
                // Leading whitespace is removed until at least minIndent columns are gone.
                // Example: lines "    a" and "      b" give minIndent 4 and become "a" and "  b";
                // with that same minimum a line "\tc" counts 4 and becomes "c".
                for (int i = 0; i < line.Length && removed < minIndent; i++)
                {
                    if (line[i] == ' ') { removed++; resultStart = i + 1; }
                    else if (line[i] == '\t') { removed += 4; resultStart = i + 1; }
                    else break;
                }
                sb.AppendLine(line.Substring(resultStart));
            }
            // AppendLine ends each line with Environment.NewLine, and TrimEnd then drops trailing
            // blank lines and the final line break.
            return sb.ToString().TrimEnd();
        }

        #endregion

        #region Reflection Helpers

        /// <summary>
        /// Sees public and non-public instance properties of the runtime type, but not private ones
        /// declared on base classes; a missing property, a value of another type or any exception
        /// yields null.
        /// </summary>
        private static T TryGetProperty<T>(object obj, string name) where T : class
        {
            try
            {
                // GetProperty throws when several properties share the name, for example when one
                // hides another, and the catch turns that into null.
                var prop = obj.GetType().GetProperty(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return prop?.GetValue(obj) as T;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns true only after SetValue succeeds on a writable property; a missing or read-only
        /// property, or any exception, gives false.
        /// </summary>
        private static bool TrySetProperty(object obj, string name, object value)
        {
            try
            {
                var prop = obj.GetType().GetProperty(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(obj, value);
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Like TryGetProperty/TrySetProperty but searches the object's whole type hierarchy and
        /// accepts properties whose name contains a dot (explicit interface implementation,
        /// e.g. "Grasshopper.Scripting.IScriptComponent.Text"). Needed for R8 Python
        /// scripts where Text is an explicitly-implemented interface property.
        /// </summary>
        static string TryGetInterfaceProperty(object obj, string simpleName)
        {
            try
            {
                // Walking BaseType with DeclaredOnly reaches private properties declared on base
                // classes, which a single GetProperties call on the runtime type leaves out; the
                // walk stops before System.Object.
                for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (!p.CanRead || p.PropertyType != typeof(string)) continue;
                        // A name ending in "." plus simpleName matches an explicit interface
                        // implementation, whose property name carries the interface's full name.
                        if (!(p.Name.EndsWith("." + simpleName) || p.Name == simpleName)) continue;
                        try
                        {
                            // A getter that throws or returns null does not end the search; the
                            // next matching property is tried.
                            var v = p.GetValue(obj) as string;
                            if (v != null) return v;
                        }
                        catch (Exception ex) { Log($"TryGetInterfaceProperty read error: {ex.Message}"); }
                    }
                }
            }
            catch (Exception ex) { Log($"TryGetInterfaceProperty error: {ex.Message}"); }
            return null;
        }

        /// <summary>
        /// Write counterpart of TryGetInterfaceProperty: the first writable string property named
        /// simpleName, or ending in "." plus simpleName, found from the runtime type upward
        /// receives the value.
        /// </summary>
        static bool TrySetInterfaceProperty(object obj, string simpleName, object value)
        {
            try
            {
                for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (!p.CanWrite || p.PropertyType != typeof(string)) continue;
                        if (!(p.Name.EndsWith("." + simpleName) || p.Name == simpleName)) continue;
                        try
                        {
                            // A setter that throws is logged and the search continues, so a later
                            // match in a base class can still take the value.
                            p.SetValue(obj, value);
                            Log($"TrySetInterfaceProperty: {t.Name}.{p.Name}");
                            return true;
                        }
                        catch (Exception ex) { Log($"TrySetInterfaceProperty write error: {ex.Message}"); }
                    }
                }
            }
            catch (Exception ex) { Log($"TrySetInterfaceProperty outer error: {ex.Message}"); }
            return false;
        }

        /// <summary>
        /// Each character other than a letter, digit, underscore or hyphen becomes an underscore,
        /// then underscores are trimmed from both ends. Example: "My Script!" becomes "My_Script",
        /// while "!!!" trims to nothing and falls back to "script".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in name)
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                    sb.Append(c);
                else
                    sb.Append('_');
            }
            var result = sb.ToString().Trim('_');
            return string.IsNullOrEmpty(result) ? "script" : result;
        }

        /// <summary>
        /// Every message from this class is passed to PilotLog.Write under the ScriptSync tag.
        /// </summary>
        static void Log(string msg) => PilotLog.Write("ScriptSync", msg);

        #endregion
    }
}
