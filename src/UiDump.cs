/*
 * Writes the live scene hierarchy to a text file when Ctrl and the configured key are pressed.
 * Update picks the starting objects, either every root or only the objects named ReplaysPage or
 * ReplaysButton when Shift is held, and collects all text in one StringBuilder. Walk visits each
 * object depth-first, printing the object line, then its components, then its children. Listed
 * widget types get a reflective field dump that is limited by MaxDepth, by MaxItems and by a
 * per-component set of objects already visited. Renderers and mesh filters get material and mesh
 * summaries. Any exception only logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge
{
    // On Ctrl plus the configured key, writes the scene hierarchy to a text file, with the fields of the
    // Hearthstone widgets and the renderer and mesh details of the other objects.
    // With Shift held too, only the plugin's own replay page and button are dumped.
    internal static class UiDump
    {
        /// <summary>
        /// Fields returns when depth exceeds 4, so nesting levels 0 to 4 are printed, five in all.
        /// </summary>
        private const int MaxDepth = 4;
        /// <summary>
        /// At most 40 entries of any collection are listed, then a line with "..." ends it.
        /// </summary>
        private const int MaxItems = 40;

        // Components whose fields are listed.
        private static readonly string[] Detailed = new[]
        {
            "VisualController", "Clickable", "WidgetInstance", "WidgetTemplate", "Listable",
            "UIBButton", "Card", "UIBScrollable", "UberText", "PegUIElement", "WidgetTransform",
            "BaconDisplay"
        };

        /// <summary>
        /// Static and incremented before each write, so numbering starts at 1 in every run and an
        /// older file with the same number is overwritten.
        /// </summary>
        private static int _count;

        public static void Update()
        {
            if (!Input.GetKeyDown(Plugin.UiDumpKey.Value)) return;
            if (!(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine($"UI dump, scene mode {SceneMgr.Get()?.GetMode()}, screen {Screen.width}x{Screen.height}");
                var roots = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    ? Ours() : Roots();
                foreach (var root in roots) Walk(root.transform, "", sb);
                var path = Path.Combine(BepInEx.Paths.BepInExRootPath, $"ui_dump_{++_count}.txt");
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                // The size is the character count divided by 1024 with integer division, for
                // example 5000 characters show as 4 KB.
                Plugin.Log.LogInfo($"UI dump written to {path} ({sb.Length / 1024} KB)");
                UIStatus.Get()?.AddInfo($"UI dump {_count} written");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("UI dump: " + ex); }
        }

        /// <summary>
        /// FindObjectsOfType returns only active objects, so a root is listed only if something
        /// under it is active; Walk still prints the inactive children of listed roots.
        /// </summary>
        private static IEnumerable<GameObject> Roots()
        {
            // Many transforms share a root; the set yields each root once.
            var seen = new HashSet<GameObject>();
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (seen.Add(t.root.gameObject)) yield return t.root.gameObject;
        }

        private static IEnumerable<GameObject> Ours()
        {
            // Matched by exact name among active objects.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.name == "ReplaysPage" || t.name == "ReplaysButton")
                    yield return t.gameObject;
        }

        private static void Walk(Transform t, string indent, StringBuilder sb)
        {
            var go = t.gameObject;
            // "+" marks an object active in the hierarchy and "-" one that is not.
            sb.Append(indent).Append(go.activeInHierarchy ? "+ " : "- ").Append(go.name)
              .Append($"  pos={Fmt(t.localPosition)} scale={Fmt(t.localScale)} layer={go.layer}");
            sb.Append($" world=" + Fmt(t.position));
            sb.AppendLine();
            foreach (var c in go.GetComponents<Component>())
            {
                // Null entries in the component list are skipped, and the transform is already
                // shown on the object line.
                if (c == null || c is Transform) continue;
                var type = c.GetType();
                sb.Append(indent).Append("    [").Append(type.FullName).Append(']');
                if (c is Behaviour b && !b.enabled) sb.Append(" (disabled)");
                sb.AppendLine();
                // A listed widget type takes precedence, so each component gets at most one detail
                // section: fields, renderer or mesh.
                if (IsDetailed(type))
                {
                    // A fresh visited set per component means repeated references are suppressed
                    // only within that component's dump.
                    Fields(c, indent + "      ", sb, 0, new HashSet<object>());
                    continue;
                }
                if (c is Renderer r) { RendererInfo(r, indent + "      ", sb); continue; }
                if (c is MeshFilter mf) { MeshInfo(mf.sharedMesh, indent + "      ", sb); continue; }
            }
            // Children are indented two more spaces and printed after the parent's components.
            foreach (Transform child in t) Walk(child, indent + "  ", sb);
        }

        private static void RendererInfo(Renderer r, string indent, StringBuilder sb)
        {
            sb.Append(indent).Append($"enabled={r.enabled} bounds={Fmt(r.bounds.center)} size={Fmt(r.bounds.size)}")
              .Append($" sorting={r.sortingLayerID}/{r.sortingOrder}")
              .AppendLine();
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) { sb.Append(indent).AppendLine("material null"); continue; }
                sb.Append(indent).Append($"material '{m.name}' shader '{m.shader?.name}' queue={m.renderQueue}");
                // Guarded because color and mainTexture read the _Color and _MainTex properties,
                // which not every shader has.
                if (m.HasProperty("_Color")) sb.Append($" color={m.color}");
                var tex = m.HasProperty("_MainTex") ? m.mainTexture : null;
                if (tex != null) sb.Append($" tex '{tex.name}' {tex.width}x{tex.height} st={m.mainTextureScale}/{m.mainTextureOffset}");
                sb.AppendLine();
            }
        }

        private static void MeshInfo(Mesh mesh, string indent, StringBuilder sb)
        {
            if (mesh == null) { sb.Append(indent).AppendLine("mesh null"); return; }
            sb.Append(indent).Append($"mesh '{mesh.name}' verts={mesh.vertexCount} bounds={Fmt(mesh.bounds.center)}")
              .Append(" size=" + Fmt(mesh.bounds.size));
            // UVs and vertices are read only from readable meshes with 1 to 64 vertices; larger
            // readable meshes get only the summary.
            if (mesh.isReadable && mesh.vertexCount > 0 && mesh.vertexCount <= 64)
            {
                var uv = mesh.uv;
                if (uv.Length > 0)
                {
                    // The extreme start values are replaced by the first UV; for UVs (0, 0) and
                    // (1, 0.5) the output is uv=(0..1, 0..0.5).
                    float umin = 1e9f, vmin = 1e9f, umax = -1e9f, vmax = -1e9f;
                    foreach (var c in uv) { umin = Mathf.Min(umin, c.x); vmin = Mathf.Min(vmin, c.y); umax = Mathf.Max(umax, c.x); vmax = Mathf.Max(vmax, c.y); }
                    sb.Append(string.Format(CultureInfo.InvariantCulture, " uv=({0:0.###}..{1:0.###}, {2:0.###}..{3:0.###})", umin, umax, vmin, vmax));
                    var verts = mesh.vertices;
                    sb.Append(" first:");
                    // Up to four vertices are shown with their UVs, which line up index by index
                    // because the UV array is non-empty.
                    for (int i = 0; i < Math.Min(4, verts.Length); i++)
                        sb.Append($" {Fmt(verts[i])}->{uv[i].x:0.##},{uv[i].y:0.##}");
                }
            }
            else if (!mesh.isReadable) sb.Append(" (not readable)");
            sb.AppendLine();
        }

        private static bool IsDetailed(Type type)
        {
            // Names are matched up the base chain until MonoBehaviour, so a subclass of a listed
            // type, for example one derived from Clickable, is detailed too.
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                if (Array.IndexOf(Detailed, t.Name) >= 0) return true;
            return false;
        }

        private static void Fields(object obj, string indent, StringBuilder sb, int depth, HashSet<object> seen)
        {
            // The visited set uses each value's own equality, so an object already listed earlier
            // in this component's dump is not expanded again.
            if (obj == null || depth > MaxDepth || !seen.Add(obj)) return;
            // DeclaredOnly on each level of the chain prints every field once; the walk stops
            // before MonoBehaviour and object, so their members are left out.
            for (var t = obj.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsSubclassOf(typeof(Delegate))) continue;
                    object v;
                    // A field whose read throws is skipped entirely.
                    try { v = f.GetValue(obj); } catch { continue; }
                    sb.Append(indent).Append(f.Name).Append(" = ").Append(Short(v)).AppendLine();
                    // Only the one-line value is shown for nulls, strings, Unity objects,
                    // primitives and enums.
                    if (v == null || v is string || v is UnityEngine.Object || f.FieldType.IsPrimitive || f.FieldType.IsEnum) continue;
                    if (v is System.Collections.IEnumerable items)
                    {
                        int i = 0;
                        foreach (var it in items)
                        {
                            if (i++ >= MaxItems) { sb.Append(indent).AppendLine("  ..."); break; }
                            sb.Append(indent).Append("  [").Append(i - 1).Append("] ").Append(Short(it)).AppendLine();
                            // Collection items are expanded one level deeper with their own
                            // indent, except strings, Unity objects and primitives.
                            if (it != null && !(it is string) && !(it is UnityEngine.Object) && !it.GetType().IsPrimitive)
                                Fields(it, indent + "    ", sb, depth + 1, seen);
                        }
                        continue;
                    }
                    // Other value types are printed only through ToString, for example a Vector3;
                    // structs from a Hearthstone namespace are expanded.
                    if (f.FieldType.IsValueType && !(f.FieldType.Namespace?.StartsWith("Hearthstone") ?? false)) continue;
                    Fields(v, indent + "  ", sb, depth + 1, seen);
                }
            }
        }

        private static string Short(object v)
        {
            if (v == null) return "null";
            // A destroyed Unity object still has a reference but compares equal to null through
            // Unity's equality, so it is shown as destroyed.
            if (v is UnityEngine.Object uo) return uo == null ? "null(destroyed)" : "<" + uo.GetType().Name + " '" + uo.name + "'>";
            if (v is string s) return "\"" + (s.Length > 200 ? s.Substring(0, 200) + "…" : s) + "\"";
            // A ToString that throws is shown as "?"; longer results are cut to 200 characters
            // plus an ellipsis.
            string str; try { str = v.ToString(); } catch { str = "?"; }
            return str.Length > 200 ? str.Substring(0, 200) + "…" : str;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a period in every locale, with up to two
        /// decimals, for example (1.234, 0, -5) prints as (1.23; 0; -5).
        /// </summary>
        private static string Fmt(Vector3 v)
            => string.Format(CultureInfo.InvariantCulture, "({0:0.##}; {1:0.##}; {2:0.##})", v.x, v.y, v.z);
    }
}
