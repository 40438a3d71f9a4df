/*
 * Collects debug line segments in a list and draws them all with Unity's immediate-mode GL API.
 * Callers add lines, circles, ellipses, rays and boxes; each shape is broken into segments stored
 * as DebugLine values, with z set to zero for 2D input. Render then sends them as one GL.LINES
 * batch through a vertex-colour blended material and empties the list. Dispose destroys that
 * material, so Render must not be called after it.
 */
using UnityEngine;
using Lib.Core.Process;
using System.Collections.Generic;

namespace Lib.Engine.Graphics.Debug {

    public class GfxRenderActionDebug : Disposable {
        
        public GfxRenderActionDebug() : base()
        {
            // Inline shader source: alpha blended, with depth writes, culling and fog off, taking
            // position and colour from each vertex so every line keeps its own Color32.
            mLineMaterial = new Material(
                // Unlit Shader Lines
                "Shader \"Lines/Colored Blended\" {" +
                "SubShader { Pass { " +
                "    Blend SrcAlpha OneMinusSrcAlpha " +
                "    ZWrite Off Cull Off Fog { Mode Off } " +
                "    BindChannels {" +
                "      Bind \"vertex\", vertex Bind \"color\", color }" +
                "} } }"
                );
            // HideAndDontSave keeps the material and its shader out of the hierarchy and out of
            // scene saving and unloading, which is why Dispose destroys the material explicitly.
            mLineMaterial.hideFlags = HideFlags.HideAndDontSave;
            mLineMaterial.shader.hideFlags = HideFlags.HideAndDontSave;
        }

        public override void Dispose() {
            GameObject.Destroy(mLineMaterial);
            mLineMaterial = null;
            
            base.Dispose();
        }

        public void AddLine2D(float startx, float starty, float endx, float endy, Color32 col ) {
            mLines.Add(new DebugLine(startx,starty,endx,endy,col));
        }

        public void AddLine3D(float startx, float starty, float startz, float endx, float endy, float endz, Color32 col) {
            mLines.Add (new DebugLine (startx, starty, startz, endx, endy, endz, col));
        }

        public void AddLine3D(Vector3 start, Vector3 end, Color32 col) {
            mLines.Add (new DebugLine (start.x, start.y, start.z, end.x, end.y, end.z, col));
        }

        public void AddCircle(float centerX, float centerY, float radius, int segments, Color32 col) {
            // Walks the circle counterclockwise from the top in equal angle steps. With segments
            // 4, radius 1 and centre (0,0), the points go (0,1), (-1,0), (0,-1), (1,0), (0,1),
            // which closes the loop. A segments value of zero or less adds no lines.
            float step = Mathf.PI * 2.0f / (float)segments;
            float rad = step;
            // The first segment starts at the top point, (centerX, centerY + radius).
            float lastX = centerX;
            float lastY = radius + centerY;

            for ( int i = 0; i < segments; i++ )
            {
                float x = -Mathf.Sin(rad) * radius + centerX;
                float y = Mathf.Cos(rad) * radius + centerY;
                rad += step;

                mLines.Add (new DebugLine(lastX,lastY,x,y,col));

                lastX = x;
                lastY = y;
            }
        }

        public void AddEllipse(float centerX, float centerY, float radiusX, float radiusY, int segments, Color32 col) {
            // Same walk as AddCircle, but the x and y offsets are scaled by separate radii.
            float step = Mathf.PI * 2.0f / (float)segments;
            float rad = step;
            float lastX = centerX;
            float lastY = radiusY + centerY;
            
            for ( int i = 0; i < segments; i++ )
            {
                float x = -Mathf.Sin(rad) * radiusX + centerX;
                float y = Mathf.Cos(rad) * radiusY + centerY;
                rad += step;
                
                mLines.Add (new DebugLine(lastX,lastY,x,y,col));
                
                lastX = x;
                lastY = y;
            }
        }

        public void AddRay(float startX, float startY, float dirX, float dirY, float length, Color32 col) {
            // The direction is not normalized, so the drawn length is length times the direction's
            // magnitude.
            float endX = startX + dirX * length;
            float endY = startY + dirY * length;

            mLines.Add (new DebugLine(startX,startY,endX,endY,col));
        }

        public void AddRay2D(Vector2 start, Vector2 dir, float length, Color32 col) {
            AddRay (start.x, start.y, dir.x, dir.y, length, col);
        }

        public void AddBox2D(float x, float y, float w, float h, Color32 col) {
            // Four edges span the corner (x, y) to (x + w, y + h). AddBox3D draws the same
            // rectangle in the plane at z.
            mLines.Add (new DebugLine (x, y, x + w, y, col));
            mLines.Add (new DebugLine (x, y, x, y + h, col));
            mLines.Add (new DebugLine (x, y + h, x + w, y + h, col));
            mLines.Add (new DebugLine (x + w, y, x + w, y + h, col));
        }

        public void AddBox3D(float x, float y, float z, float w, float h, Color32 col) {
            mLines.Add (new DebugLine (x, y, z, x + w, y, z, col));
            mLines.Add (new DebugLine (x, y, z, x, y + h, z, col));
            mLines.Add (new DebugLine (x, y + h, z, x + w, y + h, z, col));
            mLines.Add (new DebugLine (x + w, y, z, x + w, y + h, z, col));
        }

        public void AddBox3D(Vector3 pos, float w, float h, Color32 col) {
            AddBox3D(pos.x, pos.y, pos.z, w, h, col);
        }

        public void AddBox2DArea(Rect area, Color32 col) {
            AddBox2D(area.x, area.y, area.width, area.height, col);
        }

        public void Render() {
            //draw all the things in line
            int count = mLines.Count;
            if (count > 0) {
                // Activates the material's single pass before any GL vertices are sent.
                mLineMaterial.SetPass(0);
                
                GL.PushMatrix();
                GL.Begin(GL.LINES);
                DebugLine line;
                // Each line emits two vertices, and GL.LINES pairs them into one segment.
                for(int i=0;i<count;++i) {
                    line = mLines[i];
                    GL.Color(line.Color);
                    GL.Vertex3(line.StartX,line.StartY,line.StartZ);
                    GL.Vertex3(line.EndX,line.EndY,line.EndZ);
                }
                GL.PopMatrix();
                GL.End();                
                
                //can only empty this after rendering to allow multiple render passes.
                mLines.Clear();
            }
        }

        protected Material mLineMaterial;
        /// <summary>
        /// Filled by the Add methods and emptied by Render only when it holds lines.
        /// </summary>
        protected List<DebugLine> mLines = new List<DebugLine>();

        protected struct DebugLine
        {
            public float StartX;
            public float StartY;
            public float StartZ;
            public float EndX;
            public float EndY;
            public float EndZ;
            public Color32 Color;

            /// <summary>
            /// The 2D form sets both z values to zero; the 3D constructor chains to it, then
            /// overwrites them.
            /// </summary>
            public DebugLine(float startx, float starty, float endx, float endy, Color32 col ) {
                StartX = startx;
                StartY = starty;
                StartZ = 0.0f;
                EndX = endx;
                EndY = endy;
                EndZ = 0.0f;
                Color = col;
            }
            public DebugLine(float startx, float starty, float startz, float endx, float endy, float endz, Color32 col ) : this(startx, starty, endx, endy, col ) {
                StartZ = startz;
                EndZ = endz;
            }
        }
    }
}
