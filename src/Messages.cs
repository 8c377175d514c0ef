using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garlavex
{
    internal sealed class Command
    {
        internal string Action, CallID, ID, Password;
        internal string Username, DisplayName;
        internal string EmailChallenge, EmailCode, EmailAddress;
        internal string DesktopTrust;
        internal long TrustExpires;
        internal bool SigningUp, RememberDevice, AutoSignIn;
        internal long MaintenanceAccount;
        internal MaintenanceCredential PreviousMaintenance;
        internal FilePacket File;
    }

    /// <summary>
    /// Filled by JavaScriptSerializer through Reply.Inputs, so members need public setters.
    /// </summary>
    internal sealed class InputEvent
    {
        public string Kind { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int EndX { get; set; }
        public int EndY { get; set; }
        public int Key { get; set; }
        public int Delta { get; set; }
        public bool Ctrl { get; set; }
        public bool Alt { get; set; }
        public bool Shift { get; set; }
    }

    /// <summary>
    /// Filled by JavaScriptSerializer from the server's JSON. Properties must stay public with
    /// setters, and absent keys keep their defaults: null, 0 or false.
    /// </summary>
    internal sealed class Reply
    {
        public string ID { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public string State { get; set; }
        public string Peer { get; set; }
        public string CallID { get; set; }
        public bool IsHost { get; set; }
        public bool ControlInputRejected { get; set; }
        public string DirectSTUN { get; set; }
        public string DirectSignal { get; set; }
        public bool DirectActive { get; set; }
        public int ControlInputIssue { get; set; }
        /// <summary>
        /// A non-empty value makes RelayApi.Call throw with this text instead of returning the
        /// reply.
        /// </summary>
        public string Error { get; set; }
        public string Frame { get; set; }
        public long Sequence { get; set; }
        public InputEvent[] Inputs { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public ScreenTile[] Tiles { get; set; }
        public FilePacket File { get; set; }
        public string Username { get; set; }
        public string EmailChallenge { get; set; }
        public string EmailAddress { get; set; }
        public string DesktopTrust { get; set; }
        public long TrustExpires { get; set; }
        public bool TrustExpired { get; set; }
        public string Slot { get; set; }
        public string DisplayName { get; set; }
        public string PeerUser { get; set; }
        public Contact[] Contacts { get; set; }
        public Contact[] Authorized { get; set; }
        public TeamInfo Team { get; set; }
        public long PeerAccountID { get; set; }
        public bool Maintenance { get; set; }
        public bool MaintenanceSupported { get; set; }
        public string MaintenanceKey { get; set; }
        public string MaintenanceNonce { get; set; }
        public string MaintenanceProof { get; set; }
        public string Plan { get; set; }
        public string Notice { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// A saved, recent or maintenance device as the server lists it. LastSeen is in Unix seconds.
    /// </summary>
    internal sealed class Contact
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public long LastSeen { get; set; }
        public bool Online { get; set; }
        public bool Maintenance { get; set; }
    }

    /// <summary>
    /// One changed area of the host's frame: a base64 JPEG whose top-left corner is at X, Y.
    /// </summary>
    internal sealed class ScreenTile
    {
        public int X { get; set; }
        public int Y { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// The tiles of one capture. Pixels holds the whole captured frame, kept for
    /// TileCapture.Delivered and never serialized.
    /// </summary>
    internal sealed class FrameBatch
    {
        internal int Width, Height;
        internal ScreenTile[] Tiles;
        internal int[] Pixels;
    }

    /// <summary>
    /// One message over the direct route: either screen tiles (a part of a frame) or inputs.
    /// </summary>
    internal sealed class DirectPacket
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public ScreenTile[] Tiles { get; set; }
        public InputEvent[] Inputs { get; set; }
        public int FramePart { get; set; }
        public bool MoreTiles { get; set; }
    }

    /// <summary>
    /// Derives from HttpRequestException, so handlers for that type also catch an HTTP 413 reply.
    /// </summary>
    internal sealed class RequestTooLargeException : HttpRequestException
    {
        internal RequestTooLargeException() : base("Sunucu istek boyutu sınırını aştı.") { }
    }
}
