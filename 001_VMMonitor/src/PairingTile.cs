/*
 * Draws a pairing QR code, a check mark or an idle dot inside corner brackets. Once a phone is
 * matching or linked, the brackets tighten and glow. SetState caches the QR bitmap per URL and
 * sets the accessible name, then calls AnimateState. AnimateState drives the Convergence and Glow
 * properties; both are registered AffectsRender, so every animated value reruns OnRender. Changes
 * to the system animation setting or to visibility also rerun AnimateState.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
namespace VMMonitor {
 /// <summary>
 /// Matching means a phone waits for the fingerprint check.
 /// </summary>
 enum PairingPhase{Inactive,Code,Matching,Linked}
 sealed class PairingTile:FrameworkElement {
  /// <summary>
  /// 0 keeps the engaged brackets loose and the halo wide; 1 pulls them tight.
  /// </summary>
  static readonly DependencyProperty Convergence=DependencyProperty.Register("Convergence",typeof(double),typeof(PairingTile),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
  /// <summary>
  /// Defaults to 1; it pulses between 0.48 and 1 only while matching.
  /// </summary>
  static readonly DependencyProperty Glow=DependencyProperty.Register("Glow",typeof(double),typeof(PairingTile),new FrameworkPropertyMetadata(1.0,FrameworkPropertyMetadataOptions.AffectsRender));
  static readonly Brush Surface=Look.Brush("#0D181E"),Frame=Look.Brush("#2C4A4D"),Ice=Look.Brush("#A1E8DF"),Mint=Look.Brush("#79F2BD");
  static readonly Pen Rail=Pen(Frame,1),ColdCorner=Pen(Ice,2),HotCorner=Pen(Mint,3),Halo=Pen(Look.Brush("#567DE5B4"),7),OuterHalo=Pen(Look.Brush("#177BF7BF"),15),EdgeLight=Pen(Look.Brush("#8BF5FFE4"),1);
  static readonly RadialGradientBrush Bloom=CornerGlow();
  /// <summary>
  /// Frozen pens are immutable, so the static instances can be shared by every tile.
  /// </summary>
  static Pen Pen(Brush brush,double thickness){var pen=new Pen(brush,thickness){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round};pen.Freeze();return pen;}
  static RadialGradientBrush CornerGlow(){var brush=new RadialGradientBrush(){GradientStops={new GradientStop(Color.FromArgb(0xA5,0x96,0xFF,0xD8),0),new GradientStop(Color.FromArgb(0x48,0x40,0xE7,0xA7),0.35),new GradientStop(Color.FromArgb(0,0x27,0xD0,0x9C),1)}};brush.Freeze();return brush;}
  static readonly Pen Mark=Pen(Mint,4);
  string link;
  BitmapSource modules;
  /// <summary>
  /// Nullable so the first SetState always differs and applies, even for Inactive with a null URL.
  /// </summary>
  PairingPhase? phase;
  /// <summary>
  /// The static SystemParameters event is unsubscribed on Unloaded so it does not keep a removed
  /// tile alive. Nearest-neighbour scaling keeps QR modules crisp.
  /// </summary>
  public PairingTile(){Width=Height=278;ClipToBounds=true;UseLayoutRounding=SnapsToDevicePixels=true;RenderOptions.SetBitmapScalingMode(this,BitmapScalingMode.NearestNeighbor);Loaded+=(s,e)=>SystemParameters.StaticPropertyChanged+=MotionSettingsChanged;Unloaded+=(s,e)=>SystemParameters.StaticPropertyChanged-=MotionSettingsChanged;IsVisibleChanged+=(s,e)=>AnimateState();}
  void MotionSettingsChanged(object sender,PropertyChangedEventArgs e){if(e.PropertyName=="ClientAreaAnimation")AnimateState();}
  /// <summary>
  /// The QR code is re-encoded only when the URL changes; an empty URL clears the bitmap.
  /// </summary>
  public void SetState(string url,PairingPhase value){if(value==phase&&url==link)return;if(url!=link){modules=string.IsNullOrEmpty(url)?null:Encode(url);link=url;}phase=value;AutomationProperties.SetName(this,phase==PairingPhase.Matching?"Телефон найден. Сверьте отпечаток ключа":phase==PairingPhase.Linked?"Телефон привязан":modules==null?"Ожидание приглашения":"Одноразовый QR-код привязки");AnimateState();}
  /// <summary>
  /// Each module becomes one Gray8 pixel, 0 for dark and 255 for light, so the stride equals the
  /// side length. For example, 25 modules give a 25×25 bitmap of 625 bytes.
  /// </summary>
  static BitmapSource Encode(string url){using(var generator=new QRCodeGenerator())using(var data=generator.CreateQrCode(url,QRCodeGenerator.ECCLevel.M)){var matrix=data.ModuleMatrix;int size=matrix.Count;var pixels=new byte[size*size];for(int row=0;row<size;row++)for(int col=0;col<size;col++)pixels[row*size+col]=matrix[row][col]?(byte)0:(byte)255;var bitmap=BitmapSource.Create(size,size,96,96,PixelFormats.Gray8,null,pixels,size);bitmap.Freeze();return bitmap;}}
  void AnimateState(){
    // Running animations override local values, so they are cleared before the base value is set.
    BeginAnimation(Convergence,null);BeginAnimation(Glow,null);
    bool engaged=phase==PairingPhase.Matching||phase==PairingPhase.Linked;
    // The base value is the final state. With animations off, or after FillBehavior.Stop ends, the
    // property rests there.
    SetValue(Convergence,engaged?1.0:0.0);
    if(engaged&&IsVisible&&SystemParameters.ClientAreaAnimation){
      BeginAnimation(Convergence,new System.Windows.Media.Animation.DoubleAnimation(0,1,TimeSpan.FromMilliseconds(640)){EasingFunction=new System.Windows.Media.Animation.CubicEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseOut},FillBehavior=System.Windows.Media.Animation.FillBehavior.Stop});
      // Linked gets no pulse, so Glow stays at its default of 1.
      if(phase==PairingPhase.Matching)BeginAnimation(Glow,new System.Windows.Media.Animation.DoubleAnimation(0.48,1,TimeSpan.FromSeconds(1.2)){AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});
    }
    InvalidateVisual();
  }
  protected override void OnRender(DrawingContext dc){
   // The usable square is the smaller side minus a 34-unit margin; for 278 it is 244.
   var dpi=VisualTreeHelper.GetDpi(this);var tile=Math.Min(ActualWidth,ActualHeight)-34;if(tile<=0)return;var center=new Point(ActualWidth/2,ActualHeight/2);
   dc.DrawRoundedRectangle(Surface,Rail,new Rect(1,1,ActualWidth-2,ActualHeight-2),17,17);
   // Each module is scaled to a whole number of device pixels, at least one. For example, a 244
   // tile at 1.25 scale with 29 modules gives floor(10.52)=10 pixels per module, so 10×29/1.25=232
   // units.
   double displayed=modules==null?tile:Math.Max(1,Math.Floor(tile*dpi.DpiScaleX/modules.PixelWidth))*modules.PixelWidth/dpi.DpiScaleX;
   // Snapping the top-left corner to the device-pixel grid keeps module edges sharp.
   var code=new Rect(Math.Round((center.X-displayed/2)*dpi.DpiScaleX)/dpi.DpiScaleX,Math.Round((center.Y-displayed/2)*dpi.DpiScaleY)/dpi.DpiScaleY,displayed,displayed);
   bool engaged=phase==PairingPhase.Matching||phase==PairingPhase.Linked;
   double convergence=(double)GetValue(Convergence),glow=(double)GetValue(Glow);
   if(engaged){
     // The halo sits 10 units outside the code at convergence 0 and 6 units at 1.
     var halo=code;halo.Inflate(6+4*(1-convergence),6+4*(1-convergence));
     // With Glow pulsing from 0.48 to 1, the halo opacity swings from 0.74 to 1.
     dc.PushOpacity(0.5+0.5*glow);
     dc.DrawRoundedRectangle(null,OuterHalo,halo,9,9);dc.DrawRoundedRectangle(null,EdgeLight,halo,9,9);
     foreach(var corner in new[]{halo.TopLeft,halo.TopRight,halo.BottomLeft,halo.BottomRight})dc.DrawEllipse(Bloom,null,corner,26+8*glow,26+8*glow);
     dc.Pop();
   }
   if(modules!=null)dc.DrawImage(modules,code);
   else if(phase==PairingPhase.Linked){dc.DrawEllipse(null,HotCorner,center,38,38);dc.DrawLine(Mark,new Point(center.X-17,center.Y),new Point(center.X-5,center.Y+12));dc.DrawLine(Mark,new Point(center.X-5,center.Y+12),new Point(center.X+19,center.Y-13));}
   else{dc.DrawEllipse(null,ColdCorner,center,25,25);dc.DrawEllipse(Ice,null,center,3,3);}
   // Engaged brackets move from 13 units out to 5, the same inset as idle ones, while their arms
   // grow from 17 to 26.
   code.Inflate(engaged?13-8*convergence:5,engaged?13-8*convergence:5);
   // The soft glow pass is drawn under the solid bracket.
   if(engaged){dc.PushOpacity(glow);Corners(dc,code,Halo,17+9*convergence);dc.Pop();}
   Corners(dc,code,engaged?HotCorner:ColdCorner,engaged?17+9*convergence:15);
  }
  /// <summary>
  /// i runs top-left, top-right, bottom-left, bottom-right; the signs sx and sy point both arms
  /// inward from each corner.
  /// </summary>
  static void Corners(DrawingContext dc,Rect rect,Pen pen,double length){for(int i=0;i<4;i++){int sx=i%2==0?1:-1,sy=i<2?1:-1;var p=new Point(sx==1?rect.Left:rect.Right,sy==1?rect.Top:rect.Bottom);dc.DrawLine(pen,p,new Point(p.X+sx*length,p.Y));dc.DrawLine(pen,p,new Point(p.X,p.Y+sy*length));}}
 }
}
