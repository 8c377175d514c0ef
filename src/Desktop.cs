using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Garlavex {
/// <summary>
/// Puts the viewer's input on the host's desktop through user32 SendInput. Every injected input
/// carries Marker as its extra info, so a message the app receives from it is known as remote
/// (IsRemoteInput). While a LocalActionGuard lives, a dialog of the host's own is open and remote
/// input is refused.
/// </summary>
internal static class Desktop {
 const int Mouse=0,Keyboard=1;
 const uint Move=0x0001,LeftDown=0x0002,LeftUp=0x0004,RightDown=0x0008,RightUp=0x0010,Wheel=0x0800,VirtualDesk=0x4000,Absolute=0x8000,KeyUp=0x0002;
 static readonly IntPtr Marker=new IntPtr(0x47524C56);
 static int guards;
 [StructLayout(LayoutKind.Sequential)] struct MouseInput{public int X,Y;public uint Data,Flags,Time;public IntPtr Extra;}
 [StructLayout(LayoutKind.Sequential)] struct KeyInput{public ushort Key,Scan;public uint Flags,Time;public IntPtr Extra;}
 [StructLayout(LayoutKind.Explicit)] struct InputUnion{[FieldOffset(0)]public MouseInput Mouse;[FieldOffset(0)]public KeyInput Key;}
 [StructLayout(LayoutKind.Sequential)] struct Input{public int Type;public InputUnion Data;}
 [DllImport("user32.dll",SetLastError=true)] static extern uint SendInput(uint count,Input[] inputs,int size);
 [DllImport("user32.dll")] static extern IntPtr GetMessageExtraInfo();
 [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
 internal static bool IsRemoteInput{get{return GetMessageExtraInfo()==Marker;}}
 internal sealed class LocalActionGuard:IDisposable{
  bool disposed;
  internal LocalActionGuard(){Interlocked.Increment(ref guards);}
  public void Dispose(){if(disposed)return;disposed=true;Interlocked.Decrement(ref guards);}
 }
 /// <summary>
 /// Maps a point of the captured frame (TileCapture.FrameSize of the primary screen) to the
 /// screen; a point outside the frame is refused.
 /// </summary>
 internal static bool TryMapPoint(int x,int y,out Point point){
  Rectangle screen=Screen.PrimaryScreen.Bounds;Size frame=TileCapture.FrameSize(screen);point=Point.Empty;
  if(x<0||y<0||x>=frame.Width||y>=frame.Height)return false;
  point=new Point(screen.Left+(int)((long)x*screen.Width/frame.Width),screen.Top+(int)((long)y*screen.Height/frame.Height));return true;
 }
 /// <summary>
 /// Injects one input of kind move, left, double, drag, right, wheel or key.
 /// </summary>
 internal static InputResult Apply(InputEvent input){
  if(input==null||Volatile.Read(ref guards)>0)return InputResult.Rejected;
  Input[] sequence;Point point,end;
  if(input.Kind=="key"){
   if(GetForegroundWindow()==IntPtr.Zero)return InputResult.NoActiveWindow;
   var keys=new List<Input>();var modifiers=new List<ushort>();
   if(input.Ctrl)modifiers.Add(0x11);if(input.Alt)modifiers.Add(0x12);if(input.Shift)modifiers.Add(0x10);
   foreach(ushort key in modifiers)keys.Add(Key(key,0));
   keys.Add(Key((ushort)input.Key,0));keys.Add(Key((ushort)input.Key,KeyUp));
   for(int i=modifiers.Count-1;i>=0;i--)keys.Add(Key(modifiers[i],KeyUp));
   sequence=keys.ToArray();
  }else{
   if(!TryMapPoint(input.X,input.Y,out point))return InputResult.CursorUnavailable;
   switch(input.Kind){
    case "move":sequence=new[]{Pointer(point,Move,0)};break;
    case "left":sequence=new[]{Pointer(point,Move,0),Pointer(point,LeftDown,0),Pointer(point,LeftUp,0)};break;
    case "double":sequence=new[]{Pointer(point,Move,0),Pointer(point,LeftDown,0),Pointer(point,LeftUp,0),Pointer(point,LeftDown,0),Pointer(point,LeftUp,0)};break;
    case "right":sequence=new[]{Pointer(point,Move,0),Pointer(point,RightDown,0),Pointer(point,RightUp,0)};break;
    case "wheel":sequence=new[]{Pointer(point,Move,0),Pointer(point,Wheel,input.Delta)};break;
    case "drag":
     if(!TryMapPoint(input.EndX,input.EndY,out end))return InputResult.CursorUnavailable;
     sequence=new[]{Pointer(point,Move,0),Pointer(point,LeftDown,0),Pointer(end,Move,0),Pointer(end,LeftUp,0)};break;
    default:return InputResult.Rejected;
   }
  }
  uint sent=SendInput((uint)sequence.Length,sequence,Marshal.SizeOf(typeof(Input)));
  // ERROR_ACCESS_DENIED (5): the input was blocked by a desktop of higher integrity.
  if(sent==0)return Marshal.GetLastWin32Error()==5?InputResult.HigherIntegrity:InputResult.Rejected;
  return sent<sequence.Length?InputResult.Partial:InputResult.Accepted;
 }
 static Input Key(ushort key,uint flags){return new Input{Type=Keyboard,Data=new InputUnion{Key=new KeyInput{Key=key,Flags=flags,Extra=Marker}}};}
 /// <summary>
 /// Absolute coordinates run from 0 to 65535 across the virtual desktop.
 /// </summary>
 static Input Pointer(Point point,uint flags,int data){
  Rectangle desk=SystemInformation.VirtualScreen;
  int x=(int)((long)(point.X-desk.Left)*65535/Math.Max(1,desk.Width-1)),y=(int)((long)(point.Y-desk.Top)*65535/Math.Max(1,desk.Height-1));
  return new Input{Type=Mouse,Data=new InputUnion{Mouse=new MouseInput{X=x,Y=y,Data=(uint)data,Flags=flags|Absolute|VirtualDesk|Move,Extra=Marker}}};
 }
}
enum InputResult { Accepted, CursorUnavailable, NoActiveWindow, HigherIntegrity, Rejected, Partial }
}
