using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Garlavex
{
  sealed partial class SupportForm : Form
  {
    /// <summary>
    /// Upper bound on the summed tile data bytes in one direct packet; a single tile larger than
    /// this closes the direct route.
    /// </summary>
    const int DirectPacketTileBudget=224000;
    const int MaxFileBytes=10*1024*1024;
    const int FileChunkBytes=24*1024;
    const string UpdateRoot="https://updates.example/downloads/";
    FrameBatch directFrame;
    int sendTileOffset,sendFramePart;
    int receiveFramePart,receiveWidth,receiveHeight;
    BrowserPeer directPeer;
    string directCall;
    bool directActive;
    bool directReadScheduled;
    long directApprovalUntil;
    DateTime directStarted;
    Task<FrameBatch> pendingCapture;
    bool pauseRemoteInput;
    Control versionBar;
    Rectangle windowBoundsBeforeSession;
    FormWindowState windowStateBeforeSession;
    bool compactToolbarActive;
    Reply current;
    Command pending;
    bool busy,locked,flash,captureAllowed,inputAllowed,restoreWindow;
    string closeToTrayCall;
    SingleInstance instance;
    long sequence;
    int generation;
    DateTime nextPoll;
    bool screenRetry;
    InputResult controlInputResult;
    ListView activeList;
    bool populating;
    TeamInfo team;
    TableLayoutPanel home;
    string deviceKey,previousSavedCall,lastLogin;
    bool refreshing;
    DateTime refreshAfter;
    long contactRequest,contactApplied;
    FilePacket transfer;
    FileStream sending,receiving;
    string downloadPath,temporaryDownload,stagedChunk;
    bool overwriteDownload,fileDialogOpen;
    string transferMessage;
    DateTime transferMessageUntil;
    RSACng maintenanceRSA;
    bool editingMaintenance;
    string verifiedUpdatePath;
    UpdateManifest availableUpdate;
    DateTime nextUpdateCheck;
    bool updating;
    bool openingConnection;
    TrayNotice trayNotice;
    Form desktopCompanion;
    string dismissedCompanionCall;

    [DllImport("user32.dll",EntryPoint="IsIconic")]
    static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll",EntryPoint="ShowWindow")]
    static extern bool ShowWindow(IntPtr window,int command);
    [DllImport("kernel32.dll",EntryPoint="CreateFileW",ExactSpelling=true,CharSet=CharSet.Unicode,SetLastError=true)]
    static extern SafeFileHandle CreateFileW(string path,uint access,uint shareMode,IntPtr securityAttributes,uint creationDisposition,uint flags,IntPtr templateFile);
    [DllImport("user32.dll",EntryPoint="WindowFromPoint")]
    static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll",EntryPoint="SendMessage",CharSet=CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,IntPtr lParam);

    /// <summary>
    /// CloseDirect zeroes directApprovalUntil, so approval reads as expired right after a close.
    /// </summary>
    bool DirectApprovalCurrent{get{return directActive&&System.Diagnostics.Stopwatch.GetTimestamp()<directApprovalUntil;}}
    void CloseDirect()
    {
      // The field is cleared before Dispose so that callbacks comparing directPeer with their
      // captured peer ignore this one; the report is built first because it reads the peer's
      // state.
      BrowserPeer peer=directPeer;
      directApprovalUntil=0;
      directPeer=null;
      if(peer!=null)
      {
        directReport=DescribePeer(peer,current);peer.Dispose();
      }
      SetDirectRoute(false);
    }

    void SetDirectRoute(bool active)
    {
      if(directActive==active)return;
      directActive=active;
      connectionRoute.Text=active?"<>":"<->";
      // Only a real route change resets the sequence and capture, so both routes start from a
      // fresh frame.
      sequence=0;
      ResetCapture();
    }

    void ScheduleDirectRead(BrowserPeer peer)
    {
      if(directReadScheduled||!directActive||closing||locked||!IsHandleCreated)return;
      // Many DataAvailable events share one queued read; the flag is cleared at the start of the
      // read so data arriving during it queues another.
      directReadScheduled=true;
      BeginInvoke(new Action(delegate
      {
        // State can change between queueing and running, and a replaced peer's read must not touch
        // the current one.
        directReadScheduled=false;if(directPeer!=peer||!directActive||closing||locked||!ActiveSupportSession)return;
        // When the host cannot take input, packets are still drained and checked, and their inputs
        // are dropped.
        if(current.IsHost){if(!CanOperateHostUi||pauseRemoteInput){ReadDirectInputs(null);return;}}
        if(!DirectApprovalCurrent||pending!=null)return;
        if(current.IsHost)ApplyRemoteInputs(ReadDirectInputs(null));
        else{bool first=screen.Image==null;ReadDirectScreen();if(first&&screen.Image!=null)Render(null);}
      }));
    }

    InputEvent[] ReadDirectInputs(InputEvent[] relayed)
    {
      List<InputEvent> all=new List<InputEvent>(relayed??new InputEvent[0]);DirectPacket packet;
      while(directPeer.Receive(out packet))
      {
        // At most 32 inputs per packet and 128 per read, relayed ones included. The break is
        // required because CloseDirect nulls directPeer.
        if(packet==null||packet.Inputs==null||packet.Inputs.Length>32||packet.Tiles!=null||all.Count+packet.Inputs.Length>128){directFailure="Doğrudan kontrol verisi beklenen biçimde veya sınırda değildi.";CloseDirect();break;}
        // Consecutive moves collapse to the latest: move, move, click, move becomes move, click,
        // move.
        if(CanOperateHostUi&&!pauseRemoteInput)foreach(InputEvent input in packet.Inputs){if(input==null)continue;int repeat=all.Count-1;if(input.Kind=="move"&&repeat>=0&&all[repeat].Kind=="move")all[repeat]=input;else all.Add(input);}
      }
      return all.ToArray();
    }

    void ResetDirectScreen()
    {
      directFrame=null;sendTileOffset=sendFramePart=0;pendingScreenTiles.Clear();receiveFramePart=0;
    }

    void SendDirectScreen(FrameBatch frame)
    {
      if(directFrame==null)
      {
        // A new frame is taken only when the previous one is fully sent; frames offered meanwhile
        // are ignored.
        if(frame==null||frame.Tiles.Length==0)return;
        directFrame=frame;sendTileOffset=sendFramePart=0;
      }
      ScreenTile[] tiles=directFrame.Tiles;int count=0,bytes=0;
      // Greedy packing: tiles of 100000, 100000 and 50000 bytes go out as two tiles (200000), then
      // one.
      while(sendTileOffset+count<tiles.Length)
      {
        int next=tiles[sendTileOffset+count].Data.Length;
        if(bytes+next>DirectPacketTileBudget)break;
        bytes+=next;count++;
      }
      // Zero tiles fit only when the next tile alone exceeds the budget.
      if(count==0){directFailure="Doğrudan ekran parçası paket sınırını aştı.";CloseDirect();return;}
      ScreenTile[] part=new ScreenTile[count];Array.Copy(tiles,sendTileOffset,part,0,count);
      sendTileOffset+=count;bool more=sendTileOffset<tiles.Length;
      if(!directPeer.Send(new DirectPacket{Width=directFrame.Width,Height=directFrame.Height,Tiles=part,FramePart=sendFramePart++,MoreTiles=more}))
      {
        CloseDirect();return;
      }
      // Capture is told of delivery only after the last part has gone out.
      if(!more){tileCapture.Delivered(directFrame);directFrame=null;}
    }

    bool AddDirectScreenPart(DirectPacket packet)
    {
      // Part 0 starts a new frame and drops any unfinished one.
      if(packet.FramePart==0){pendingScreenTiles.Clear();receiveWidth=packet.Width;receiveHeight=packet.Height;receiveFramePart=0;}
      // Parts must arrive consecutively with unchanged size, and the whole frame may hold at most
      // 40 tiles; false makes the caller close the route.
      if(packet.FramePart!=receiveFramePart||packet.Width!=receiveWidth||packet.Height!=receiveHeight||pendingScreenTiles.Count+packet.Tiles.Length>TileCapture.MaxTiles)return false;
      pendingScreenTiles.AddRange(packet.Tiles);
      if(packet.MoreTiles){receiveFramePart++;return true;}
      PaintTiles(new Reply{Width=receiveWidth,Height=receiveHeight,Tiles=pendingScreenTiles.ToArray()});
      pendingScreenTiles.Clear();receiveFramePart=0;return true;
    }

    void ReadDirectScreen()
    {
      try
      {
      DirectPacket packet;
      while(directPeer.Receive(out packet))
        {
          // The screen side accepts only tile packets of 1..1920 by 1..1080 with at most 40
          // non-null tiles.
          if(packet==null||packet.Inputs!=null||packet.Tiles==null||packet.Width<1||packet.Width>TileCapture.MaxWidth||packet.Height<1||packet.Height>TileCapture.MaxHeight||packet.Tiles.Length>TileCapture.MaxTiles||Array.Exists(packet.Tiles,tile=>tile==null)){directFailure="Doğrudan ekran paketi beklenen biçimde veya sınırda değildi.";CloseDirect();break;}
          // A lone empty packet (part 0, no more tiles) is accepted without effect; any other
          // empty part is an error.
          if((packet.Tiles.Length!=0||packet.MoreTiles||packet.FramePart!=0)&&(packet.Tiles.Length==0||!AddDirectScreenPart(packet))){directFailure="Doğrudan ekran parçalarının sırası veya boyutu geçersiz.";CloseDirect();break;}
        }
      }
      catch(ArgumentException)
      {
        CloseDirect();
      }
      catch(FormatException)
      {
        CloseDirect();
      }
      catch(ExternalException)
      {
        CloseDirect();
      }
    }

    static string CandidateStatus(string signal)
    {
      if(string.IsNullOrEmpty(signal))return "gelmedi";
      // " typ srflx" marks a server-reflexive ICE candidate, i.e. an address learned through STUN.
      return signal.IndexOf(" typ srflx",StringComparison.Ordinal)>=0?"var, STUN adresi alındı":"var, STUN adresi görülmedi";
    }

    static string DescribePeer(BrowserPeer peer,Reply reply)
    {
      return string.Join(Environment.NewLine,peer.Startup,
        "Yerel sinyal: "+CandidateStatus(peer.LocalSignal),
        "Karşı sinyal: "+CandidateStatus(reply==null?null:reply.DirectSignal),
        "ICE adres toplama: "+peer.Gathering,
        "ICE bağlantısı: "+peer.IceState,
        "WebRTC veri kanalı: "+(peer.Ready?"açık":"kapalı"),
        "Sunucunun iki uç onayı: "+(reply!=null&&reply.DirectActive?"var":"yok"),
        "Son ICE uyarı kodu: "+(peer.IceError??"yok"));
    }

    void UpdateDirect(Reply reply)
    {
    // A new call or missing STUN drops the peer and forgets the call, so the next call can start
    // fresh.
    if(reply.CallID!=directCall||string.IsNullOrEmpty(reply.DirectSTUN)||locked||closing){CloseDirect();directCall=null;}
    if(String.IsNullOrEmpty(reply.CallID)||locked||closing||(reply.State!="view"&&reply.State!="control"))return;
    if(String.IsNullOrEmpty(reply.DirectSTUN)){directReport="Sunucu bu oturum için STUN adresi vermedi.";directFailure="";return;}
    // The host starts first; the viewer waits for the host's signal. One attempt per call:
    // directCall is set before construction, so a failing start is not retried on every reply.
    if(directPeer==null&&directCall!=reply.CallID&&(reply.IsHost||!String.IsNullOrEmpty(reply.DirectSignal)))
    {
      directCall=reply.CallID;directReport="";directFailure="";
      try
      {
        BrowserPeer peer=new BrowserPeer(Handle,reply.IsHost,reply.DirectSTUN);directPeer=peer;
        peer.DataAvailable+=delegate{ScheduleDirectRead(peer);};
        // Sends the remaining parts of a frame once the channel can take more.
        if(reply.IsHost)peer.WritableAvailable+=delegate{if(directPeer==peer&&DirectApprovalCurrent&&!closing&&!locked&&directFrame!=null&&SharingDesktop&&CanCaptureFrame())SendDirectScreen(null);};
        directStarted=DateTime.UtcNow;
      }
      catch(IOException)
      {
        directReport="WebView2 dosyası okunamadı.";
      }
      catch(UnauthorizedAccessException)
      {
        directReport="WebView2 dosyasına erişilemedi.";
      }
      catch(InvalidOperationException)
      {
        directReport="WebView2 başlatılamadı.";
      }
      catch(Win32Exception)
      {
        directReport="WebView2 işlemi başlatılamadı.";
      }
      catch(TypeLoadException)
      {
        directReport="WebView2 bileşeni yüklenemedi.";
      }
    }
    if(directPeer==null)
    {
      // Shown only while no attempt has been made for this call.
      if(directCall!=reply.CallID)directReport="Destek alan cihazın bağlantı bilgileri bekleniyor.";
      return;
    }
    // Closes when the peer died, the server withdrew its two-end approval, or the route was not
    // confirmed within 25 seconds.
    if(!directPeer.Alive||(directActive&&!reply.DirectActive)||(!directActive&&!reply.DirectActive&&DateTime.UtcNow-directStarted>TimeSpan.FromSeconds(25))){directFailure=!directPeer.Alive?"Doğrudan bağlantı bileşeni kapandı.":directActive?"İki uç artık doğrudan bağlantıyı doğrulamıyor.":"Doğrudan bağlantı 25 saniyede kurulamadı.";CloseDirect();return;}
    // The route is direct only when the channel is open and the server confirms both ends.
    directPeer.AcceptSignal(reply.DirectSignal);SetDirectRoute(directPeer.Alive&&directPeer.Ready&&reply.DirectActive);
    }
  }
}
