using System;
using System.Drawing;

namespace YanlisDefteri {
public class ZoomViewport {
 public float Zoom=1f,PanX,PanY;
 public RectangleF Bounds(Size viewport,SizeF scene,bool widthOnly){
  // 24 is a 12px margin on each side. Example: viewport 1024 and scene 500 give base scale
  // 1000/500 = 2. The Max guards keep the scale positive for tiny viewports and avoid dividing by
  // a zero-size scene.
  float baseScale=Math.Max(0.001f,(viewport.Width-24f)/Math.Max(1f,scene.Width));
  if(!widthOnly)baseScale=Math.Min(baseScale,Math.Max(0.001f,(viewport.Height-24f)/Math.Max(1f,scene.Height)));
  float width=scene.Width*baseScale*Zoom,height=scene.Height*baseScale*Zoom;
  float x=(viewport.Width-width)/2+PanX,y=(widthOnly?12:(viewport.Height-height)/2)+PanY;
  // A page that fits inside the 12px margins is centred and pan is ignored. A larger page is
  // clamped so its left edge stays at or left of 12 and its right edge at or right of viewport−12.
  // Example: viewport 1024 and width 2000 allow x from −988 to 12.
  x=width<=viewport.Width-24?(viewport.Width-width)/2:Math.Max(viewport.Width-12-width,Math.Min(12,x));
  y=height<=viewport.Height-24?(widthOnly?12:(viewport.Height-height)/2):Math.Max(viewport.Height-12-height,Math.Min(12,y));
  // The clamped position is written back into the pan so drags past an edge do not build up hidden
  // offset.
  PanX=x-(viewport.Width-width)/2;PanY=y-(widthOnly?12:(viewport.Height-height)/2);
  return new RectangleF(x,y,width,height);
 }
 public PointF ToScene(PointF point,Size viewport,SizeF scene,bool widthOnly){RectangleF b=Bounds(viewport,scene,widthOnly);return new PointF((point.X-b.X)*scene.Width/b.Width,(point.Y-b.Y)*scene.Height/b.Height);}
 public void Set(float zoom,PointF anchor,Size viewport,SizeF scene,bool widthOnly){
  // The anchor's scene point is taken under the old zoom. After clamping the zoom to 0.25–5, the
  // pan is shifted so that same scene point lands back under the anchor. The final Bounds call
  // then clamps the pan against the edges.
  PointF scenePoint=ToScene(anchor,viewport,scene,widthOnly);Zoom=Math.Max(0.25f,Math.Min(5f,zoom));RectangleF before=Bounds(viewport,scene,widthOnly);
  PanX+=anchor.X-(before.X+scenePoint.X*before.Width/scene.Width);PanY+=anchor.Y-(before.Y+scenePoint.Y*before.Height/scene.Height);Bounds(viewport,scene,widthOnly);
 }
 public void Reset(){Zoom=1;PanX=0;PanY=0;}
}
}
