/*
 * Draws line gizmos after each frame renders. It puts colored axes at every selected controller
 * and, while a transform runs, draws the locked-axis line, a pivot-to-mouse line and a rotation
 * circle. The constructor builds a depth-ignoring, alpha-blended line material and hooks the
 * static Camera.onPostRender event, so Cleanup must be called to unhook it and free the material.
 * Each callback filters cameras, then draws selection axes in one GL.LINES batch; the operation
 * gizmos read pivot, axis, mode and mouse position from the plugin's operations object.
 */
using System;
using UnityEngine;

namespace BlenderSuite
{
    public class SelectionVisualizer
    {
        private BlenderSuitePlugin _core;
        private Material lineMaterial;

        // Colors
        private Color colorActive = new Color(1f, 1f, 1f, 1f);      // White (Active Object)
        private Color colorSelected = new Color(1f, 1f, 1f, 0.5f);  // Semi-transparent White
        
        private Color colorRed = new Color(1f, 0.15f, 0.15f, 1f);   // X-Axis Red
        private Color colorGreen = new Color(0.15f, 1f, 0.15f, 1f); // Y-Axis Green
        private Color colorBlue = new Color(0.15f, 0.5f, 1f, 1f);   // Z-Axis Blue
        
        private Color colorView = new Color(1f, 1f, 1f, 0.5f);      // View Aligned

        public SelectionVisualizer(BlenderSuitePlugin core)
        {
            _core = core;
            CreateLineMaterial();
            // The static event keeps a reference to this instance and calls it for every camera
            // until Cleanup removes the handler.
            Camera.onPostRender += OnPostRender;
        }

        public void Cleanup()
        {
            Camera.onPostRender -= OnPostRender;
            if (lineMaterial != null) UnityEngine.Object.Destroy(lineMaterial);
        }

        private void CreateLineMaterial()
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            lineMaterial = new Material(shader);
            lineMaterial.hideFlags = HideFlags.HideAndDontSave;
            // ZTest Always lets the gizmos show through any geometry in front of them.
            lineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            lineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            lineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            lineMaterial.SetInt("_ZWrite", 0); // Transparent objects usually don't write to Z buffer
        }

        /// <summary>
        /// Runs once per rendering camera; only the main camera or a camera named "MonitorCamera"
        /// gets gizmos.
        /// </summary>
        private void OnPostRender(Camera cam)
        {
            // Only render on main camera or monitor camera
            if (cam != Camera.main && cam.name != "MonitorCamera") return;

            // Draw Selections
            if (_core.MultiSelection.Count > 0)
            {
                DrawSelectionGizmos();
            }

            // Draw Transformation Visualizers
            if (_core.Ops != null && _core.Ops.IsTransforming)
            {
                // Ops is checked for null because operation gizmos are optional, while selection
                // drawing only needs MultiSelection.
                DrawOperationGizmos();
            }
        }

        private void DrawSelectionGizmos()
        {
            GL.PushMatrix();
            // SetPass must come before GL.Begin so the vertices are drawn with the line material's
            // blend and depth settings.
            lineMaterial.SetPass(0);
            // One LINES batch for all controllers: every two vertices form a segment, so each
            // DrawCoordinateAxes call must emit vertex pairs.
            GL.Begin(GL.LINES);

            foreach (var ctrl in _core.MultiSelection)
            {
                // Null or inactive controllers are skipped, so they leave no stale axes behind.
                if (ctrl == null || !ctrl.gameObject.activeInHierarchy) continue;
                
                // Determine color based on active status
                bool isActive = ctrl == _core.LastKnownSelection;
                
                DrawCoordinateAxes(ctrl, isActive);
            }

            GL.End();
            GL.PopMatrix();
        }

        private void DrawCoordinateAxes(FreeControllerV3 ctrl, bool isActive)
        {
            Vector3 pos = ctrl.transform.position;
            Quaternion rot = ctrl.transform.rotation;

            // World-unit lengths: the active controller gets 0.25-long opaque axes, the others
            // 0.15-long axes at alpha 0.4.
            float size = isActive ? 0.25f : 0.15f; 
            float alpha = isActive ? 1f : 0.4f;

            // Calculate vectors
            Vector3 xDir = rot * Vector3.right * size;
            // Local axes are rotated into world space and scaled; with identity rotation and the
            // active size, Y ends at pos + (0, 0.25, 0).
            Vector3 yDir = rot * Vector3.up * size;
            Vector3 zDir = rot * Vector3.forward * size;

            Color cX = colorRed;
            
            // Determine Y and Z colors based on Coordinate System (Unity/Blender)
            // Requirement: In Unity coords, X=Red, Y=Green.
            Color cY, cZ;
            // Only the colors swap, not the directions: in Blender mode, Unity's up axis is drawn
            // blue and its forward axis green.
            if (_core.UI.UseBlenderCoords)
            {
                cY = colorBlue; // In Blender: Y=Blue
                cZ = colorGreen; // In Blender: Z=Green
            }
            else
            {
                cY = colorGreen; // In Unity: Y=Green
                cZ = colorBlue;  // In Unity: Z=Blue
            }

            // Colors with alpha
            cX.a = alpha;
            // Color is a struct, so changing the alpha on these copies leaves the color fields
            // unchanged.
            cY.a = alpha;
            cZ.a = alpha;

            // Draw X Axis
            GL.Color(cX);
            GL.Vertex(pos);
            GL.Vertex(pos + xDir);

            // Draw Y Axis
            GL.Color(cY);
            GL.Vertex(pos);
            GL.Vertex(pos + yDir);

            // Draw Z Axis
            GL.Color(cZ);
            GL.Vertex(pos);
            GL.Vertex(pos + zDir);
        }

        private void DrawOperationGizmos()
        {
            BlenderOperations ops = _core.Ops;
            Vector3 pivot = ops.GetOperationPivot();
            
            // Axis Lock Visualization
            Vector3 axisVec = ops.GetCurrentAxisVector();
            var mode = ops.GetCurrentMode();
            var axisLock = ops.GetCurrentAxisLock();

            GL.PushMatrix();
            // Each gizmo below opens and closes its own GL.Begin/End block inside this one
            // push/pop.
            lineMaterial.SetPass(0);

            // 1. Draw Locked Axis Line
            if (axisLock != BlenderOperations.AxisLock.None)
            {
                GL.Begin(GL.LINES);
                GL.Color(GetAxisColor(axisLock));
                // Long line through the pivot
                GL.Vertex(pivot - axisVec * 1000f);
                // Extends 1000 times axisVec on each side of the pivot, so the line reads as
                // unbounded.
                GL.Vertex(pivot + axisVec * 1000f);
                GL.End();
            }

            // 2. Draw Pivot to Mouse Line (for Rotation) or Scale Line
            if (mode == BlenderOperations.TransformMode.Rotate || mode == BlenderOperations.TransformMode.Scale)
            {
                // Only in Rotate and Scale modes is a faint white line drawn from the pivot to the
                // mouse's world position.
                Vector3 mousePos = ops.GetMouseWorldPosForVisualizer();
                GL.Begin(GL.LINES);
                GL.Color(new Color(1f, 1f, 1f, 0.3f));
                GL.Vertex(pivot);
                GL.Vertex(mousePos);
                GL.End();
            }

            // 3. Draw Rotation Circle
            if (mode == BlenderOperations.TransformMode.Rotate)
            {
                // Fixed world-space radius, so the circle does not scale with distance from the
                // camera.
                float radius = 0.3f;
                // If axis locked, draw circle in axis plane
                if (axisLock != BlenderOperations.AxisLock.None)
                {
                    // The circle lies in the plane perpendicular to the locked axis vector.
                    DrawCircle(pivot, axisVec, radius, GetAxisColor(axisLock));
                }
                else
                {
                    // Draw view-aligned circle
                    DrawCircle(pivot, Camera.main.transform.forward, radius, colorView);
                }
            }

            GL.PopMatrix();
        }

        /// <summary>
        /// Builds two vectors perpendicular to the normal and traces the circle in that plane as
        /// line segments.
        /// </summary>
        private void DrawCircle(Vector3 center, Vector3 normal, float radius, Color color)
        {
            GL.Begin(GL.LINES);
            GL.Color(color);
            
            Quaternion q = Quaternion.LookRotation(normal);
            Vector3 right = Vector3.Cross(normal, Vector3.up);
            // If the normal is nearly vertical, its cross with up is near zero, so world right is
            // used instead; for normal (0,1,0) this gives right = (0,0,-1).
            if (right.sqrMagnitude < 0.001f) right = Vector3.Cross(normal, Vector3.right);
            right.Normalize();
            // Perpendicular to both the normal and right, which completes the plane's basis.
            Vector3 up = Vector3.Cross(normal, right);

            int segments = 64;
            // 64 segments of 5.625 degrees each.
            float segmentAngle = 360f / segments;
            
            for (int i = 0; i < segments; i++)
            {
                float angle1 = Mathf.Deg2Rad * (i * segmentAngle);
                float angle2 = Mathf.Deg2Rad * ((i + 1) * segmentAngle);
                
                Vector3 p1 = center + (right * Mathf.Cos(angle1) + up * Mathf.Sin(angle1)) * radius;
                // Segment i ends where segment i+1 starts, and at i = 63 angle2 is 360 degrees,
                // which closes the loop.
                Vector3 p2 = center + (right * Mathf.Cos(angle2) + up * Mathf.Sin(angle2)) * radius;
                
                GL.Vertex(p1);
                GL.Vertex(p2);
            }
            GL.End();
        }

        private Color GetAxisColor(BlenderOperations.AxisLock axis)
        {
            switch (axis)
            {
                case BlenderOperations.AxisLock.X: return colorRed;
                case BlenderOperations.AxisLock.Y: return colorGreen;
                case BlenderOperations.AxisLock.Z: return colorBlue;
                // AxisLock.None and any other value fall back to the view-aligned white.
                default: return colorView;
            }
        }
    }
}
