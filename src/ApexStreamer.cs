using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using BitConverter = System.BitConverter;

using UnityEngine;

public class ApexStreamer {
  // Useful static calls:
  // - ApexStreamer.CancelAll(): cancel all pending streams; use when changing levels
  // - ApexStreamer.LogActiveStreams(): log active streams (to streamers.Count)

  // For spotting bad dataTypes in a stream
  public enum DataType {
    /// <summary>
    /// Type codes are written to streams as single bytes. Values at or below Start, or at or above
    /// End, are treated as stream errors. Inserting a member shifts every later value and makes
    /// existing data unreadable, so new types go just before End.
    /// </summary>
    Start = 5, // just before first real type
    Token,
    Bool,
    Byte,
    Short,
    Int,
    Long,
    Float,
    Double,
    String,
    Vector2,
    Vector3,
    ByteArray, // needs a 32-bit byte count as length prefix
    ShortArray, // needs a 32-bit count as length prefix
    IntArray, // needs a 32-bit count as length prefix
    FloatArray, // needs a 32-bit count as length prefix
    Vector2Array, // needs a 32-bit count as length prefix
    Vector3Array, // needs a 32-bit count as length prefix
    Quaternion,
    Transform,
    PosRot,
    Color,
    Mesh,
    ObjectId, // write the real original object ID, allocating new ID if allocateNewIds is true
    ObjectRef, // an object* that might rewrite its ID, allocating new mapped ID if allocateNewIds is true
    Blob, // stream within stream
    End // just after last real type
  };

  // functions for ApexStreamer.Log
  // string name for token
  public delegate string TokenNameCB(short token);
  // string combining ORed flags
  public delegate string FlagNamesCB(short flags);

  // If flags are OR'ed with the token number, flagMask is the mask for the flag bits
  // Example of two flags in low bits: flagMask = 0x0300
  public short flagMask;
  
  public string url;

  public BinaryWriter writer;
  public BinaryReader reader;
  public WWW www;
  public bool isMemory;
  public bool wasSuccessful;

  public TokenNameCB tokenNameCB;
  public FlagNamesCB flagNamesCB;

  // if true, newly loaded objects will get new object IDs.
  // object ID references are remapped so intra-file references will still be valid.
  public bool allocateNewIds = false;
  public Dictionary<int, int> idMap = null;

  public ApexDebugLevel debug;

  // For keeping track of all streams. Sometimes you want to cancel them all, such as
  // when leaving a level. Be sure to Close() non-empty streams when done with them.
  // static arrays are initialized before all non-static functions called.
  public static List<ApexStreamer> streamers = new List<ApexStreamer>();

  public Stream stream {
    get {
      if ( writer != null ) {
        // The writer is checked first, so a save stream is reported even if a reader is also set.
        return writer.BaseStream;
      }
      else if ( reader != null ) {
        return reader.BaseStream;
      }
      else {
        return null;
      }
    }
  }

  // file version read or written at the start of the stream
  [NonSerialized]
  public int version = -1; // invalid value


  // offset coordinates when reading
  [NonSerialized]
  public Vector3 readOffset = Vector3.zero;

  int peekedDataType = -1;

  // indentation to print before each line
  protected string indent = "";
  protected string indentStep = "  ";

  // offset: if initialized in constructor, apply by default when reading
  // _debug: if Off, debug level can still be overridden by CameraController.self.ioDebugLevel
  public ApexStreamer ( Vector3 offset = default(Vector3), ApexDebugLevel _debug = ApexDebugLevel.None ) { 
    readOffset = offset;
    // apply global override to caller's debug level
    if ( CameraController.self.ioDebugLevel > _debug ) {
      _debug = CameraController.self.ioDebugLevel;
    }
    debug = _debug;
    isMemory = false;
    wasSuccessful = false;
  } // constructor

  ~ApexStreamer() {
    Close();
  }

  // cancel any active loads or saves
  public static void CancelAll() {
    // A copy is iterated because Close() removes each streamer from the list.
    foreach ( ApexStreamer b in streamers.ToArray() ) {
      b.Close();
    }
  }

  public static void LogActiveStreams ( string title = null ) {
    Utils.Log( "" + (title != null ? title + ": " : "") + streamers.Count + " active streams" );
    for ( int i = 0; i < streamers.Count; i++ ) {
      ApexStreamer s = streamers[i];
      Utils.Log( "  " + i + ": successful " + s.wasSuccessful + ", " + s.url );
    }
  }

  // returns false on failure
  // a null or blank path saves into a MemoryStream that will contain final output on Close()
  public bool StartSave ( string path = null, int fileVersion = -1 ) {
    // Saves are never added to streamers, so CancelAll() does not close them.
    Close();
    if ( path == null )  path = "";
    if ( debug != 0 )  Log( "ApexStreamer.StartSave " + path );
    url = path;
    try {
      if ( path == "" || Utils.IsWeb(path) ) {
        // save to memoryStream so we can ship it to the server
        writer = new BinaryWriter( new MemoryStream() );
        isMemory = true;
      }
      else {
        writer = new BinaryWriter( File.Create(path) );
      }

      // write optional version number so we can cache-bust this stream
      if ( fileVersion >= 0 ) {
        // The version is stored as an ordinary Int item, so ReadVersion() must be the first read
        // on a stream saved with fileVersion >= 0.
        WriteInt( fileVersion );
      }
    }
    catch ( Exception ex ) {
      LogError( "Failed to save: " + ex );
      Close();
      return false;
    }
    // Set only after the stream opened, so a failed start leaves version at -1 from Close().
    version = fileVersion;
    return true;
  }

  // loads from a web URL or a local file
  public IEnumerator Load ( string path, int cacheVersion = -1 ) {
    Close();
    if ( debug != 0 )  Log( "ApexStreamer.Load " + path );
    url = path;

    // keep track of pending loads for easy cancelation
    streamers.Add(this);

    if ( Utils.IsWeb(path) ) {
      // assume web URL is escaped
      string _url = Utils.EscapeForWWW(path);

      if ( cacheVersion >= 0 ) {
        // cached files will be downloaded only once on same client
        while ( !Caching.ready ) {
          yield return null;
        }
        www = WWW.LoadFromCacheOrDownload( _url, cacheVersion );
      }
      else {
        www = new WWW(_url);
      }
      isMemory = true;

      yield return www;
      if ( !String.IsNullOrEmpty(www.error) ) {
        LogError( "Load failed: " + www.error );
        // wasSuccessful stays false here, so callers can tell this empty stream from real data.
        reader = new BinaryReader( new MemoryStream() ); // no data, but a stream all the same: callers go on as with an empty file
        yield break;
      }
    }
    else {
      if ( !File.Exists(path) ) {
        // With no reader and wasSuccessful false, this streamer stays in streamers until Close().
        yield break;
      }
    }

    try {
      if ( Utils.IsWeb(path) ) {
        reader = new BinaryReader( new MemoryStream(www.bytes) );
      }
      else {
        reader = new BinaryReader( File.Open(path, FileMode.Open, FileAccess.Read) );
      }

      wasSuccessful = true;
    }
    catch ( Exception ex ) {
      LogError( "Failed to load: " + ex );
      Close();
    }
  } // Load (coroutine)

  // sometimes you've got a stream (e.g. on streamingAssets) instead of a file
  public bool StartLoad ( Stream _stream, string _url = null ) {
    Close();
    if ( _stream == null ) {
      return false;
    }
    if ( debug != 0 )  Utils.Log( "Load stream, url " + (_url != null ? _url : "null") );
    url = _url;

    // keep track of pending loads for easy cancelation
    streamers.Add(this);

    // The reader now owns _stream. Close() closes the reader, and BinaryReader closes its base
    // stream with it.
    reader = new BinaryReader( _stream );
    wasSuccessful = true;
    return wasSuccessful;
  }

  // populate from a local file or a URL
  public bool StartLoad ( string path ) {
    Close();
    if ( debug != 0 )  Log( "ApexStreamer.StartLoad " + path );
    url = path;
    try {
      // keep track of pending loads for easy cancelation
      streamers.Add(this);

      if ( Utils.IsWeb(path) ) {
        www = new WWW( Utils.EscapeForWWW(path) );
        // The reader is created in IsFinished() once the download completes. Until then reader is
        // null.
        isMemory = true; // because we'll read out of www.bytes, presumably.
      }
      else {
        if ( !File.Exists(path) ) {
          LogError( "File missing: " + path );
          return false;
        }
        Stream _stream = File.Open( path, FileMode.Open, FileAccess.Read );
        if ( _stream == null ) {
          LogError( "Couldn't open " + path );
          return false;
        }
        reader = new BinaryReader( _stream );
      }
    }
    catch ( Exception ex ) {
      LogError( "Failed to start loading: " + ex );
      Close();
      return false;
    }
    return true;
  } // StartLoad (from local or remote)

  // populate from byte[] view (e.g. TCP stream)
  // bytes must be created as 'new byte[]' because that ensures we don't dispose a bytes array someone else is holding a reference to
  // 'new byte[] {...}' is easy enough.
  // title: human-readable string for debugging
  public bool StartLoad ( ref byte[] bytes, string title = "" ) {
    Close();
    if ( debug != 0 )  Log( "ApexStreamer.StartLoad(" + bytes.Length + " bytes) " + title );
    url = title;
    try {
      // MemoryStream wraps the caller's array, so reads see that array's contents directly.
      Stream _stream = new MemoryStream(bytes);
      if ( _stream == null ) {
        return false;
      }
      // isMemory with no writer makes Close() return null, because only saves hand back bytes.
      isMemory = true;
      reader = new BinaryReader( _stream );
      // keep track of pending loads for easy cancelation
      streamers.Add(this);
    }
    catch ( Exception ex ) {
      LogError( "Failed to start loading bytes: " + ex );
      Close();
      return false;
    }
    return true;
  }

  public bool IsFinished() {
    if ( wasSuccessful ) {
      return true;
    }

    if ( www != null ) {
      if ( !www.isDone ) {
        return false;
      }
      if ( !String.IsNullOrEmpty(www.error) ) {
        LogError( "Load failed: " + www.error );
        // A failed download counts as finished but leaves wasSuccessful false.
        return true;
      }

      // wrap the downloaded bytes in a stream for reading
      Stream _stream = new MemoryStream( www.bytes );
      reader = new BinaryReader( _stream );
    }

    wasSuccessful = true;
    return true;
  }

  public bool WasSuccessful() {
    return wasSuccessful;
  }


  public void Log ( string str ) {
    Utils.Log( indent + str );
  }

  public void LogError ( string str ) {
    Utils.LogError( str );
  }


  // reads the file version written by StartSave()
  // on failure the stream is closed and 'version' is set to -1.
  public bool ReadVersion() {
    try {
      version = ReadInt();
    }
    catch ( Exception ex ) {
      LogError( "ReadVersion: " + ex );
      Close();
      return false;
    }

    if ( debug != 0 )  Log( " File version " + version );
    return true;
  }

  // Closes the stream. When saving to memory, returns the written bytes.
  public byte[] Close() { // overrides as necessary
    // this function isn't virtual because it's called in the destructor

    // stop tracking this one
    if ( streamers.Contains(this) ) {
      streamers.Remove( this );
    }

    byte[] bytes = null;
    
    if ( stream != null ) {
      if ( debug == ApexDebugLevel.Full ) {
        Log( "ApexStreamer.Close" );
      }
      // if saving to memory, grab the contents and close the stream
      if ( isMemory && writer != null ) {
        // The written bytes are copied out before writer.Close() below, because closing the writer
        // also closes this MemoryStream and its contents can no longer be read.
        MemoryStream memStream = (MemoryStream)stream;
        bytes = new byte[ memStream.Length ];
        memStream.Seek( 0, SeekOrigin.Begin );
        if ( memStream.Read( bytes, 0, (int)memStream.Length ) != memStream.Length ) {
          LogError( "Couldn't access saved memory stream" );
          bytes = null;
        }
      }
    }

    if ( writer != null ) {
      writer.Close();
      writer = null;
    }
    if ( reader != null ) {
      reader.Close();
      reader = null;
    }
    if ( www != null ) {
      www.Dispose();
      www = null;
    }

    // Resetting these leaves the instance ready for another StartSave or StartLoad. idMap is
    // cleared too, so ID remapping never carries over between streams.
    isMemory = false;
    wasSuccessful = false;
    version = -1;
    indent = "";
    idMap = null;

    return bytes;
  }

  public bool IsEndOfStream() {
    Stream _stream = reader.BaseStream;
    return (_stream.Position == _stream.Length);
  }

  public int position {
    get {
      if ( stream != null ) {
        int pos = (int)stream.Position;
        // A type byte that has been peeked but not consumed is already off the stream, so
        // subtracting one makes position point at that type byte. This keeps logged positions and
        // the tokenPos arithmetic in SkipUntil lined up with where the item starts.
        if ( peekedDataType >= 0 )  pos--;
        return pos;
      }
      else {
        return 0;
      }
    }
  }

  // jump to indicated position in the file. Generally used by file types that overrides Load()
  // and uses simple writes to initialize their data from the stream
  public void JumpTo ( int pos ) {
    if ( debug == ApexDebugLevel.Full ) {
      Log( "   JumpTo " + pos + " from " + position );
    }

    if ( writer != null ) {
      writer.Seek( pos, SeekOrigin.Begin );
      return;
    }
    if ( reader != null ) {
      reader.BaseStream.Seek( pos, SeekOrigin.Begin );
      return;
    }
    LogError( "Attempting to use ApexStreamer.JumpTo() with no stream open" );
  }

  // continue from current position, which is where you were with respect to your own reads/writes
  public void Skip ( int numBytes ) {
    if ( debug == ApexDebugLevel.Full ) {
      Log( "   Skip by " + numBytes + " bytes to " + (position + numBytes) + " from " + position );
    }

    if ( writer != null ) {
      writer.Seek( numBytes, SeekOrigin.Current );
      return;
    }
    if ( reader != null ) {
      reader.BaseStream.Seek( numBytes, SeekOrigin.Current );
      return;
    }
    LogError( "Attempting to use ApexStreamer.Skip() with no stream open" );
  }

  // returns true if got to requested type
  public bool SkipUntil( DataType untilDataType ) {
    short token, flags;
    int tokenPos;
    return SkipUntil( untilDataType, out token, out flags, out tokenPos );
  }

  // Skip until one of the types.
  // Extra out values have same meaning as ReadToken() outputs, since we usually
  // jump to alternative token cases.
  // returns true if got to requested type
  public bool SkipUntil ( DataType untilDataType, out short token, out short flags, out int tokenPos ) {
    int dataType;
    bool done = false;

    token = (short)-1;
    flags = (short)0;
    tokenPos = (short)-1;

    while ( (dataType = PeekDataType()) >= 0 ) {
      // The matching type is returned still peeked, not consumed, so the caller's next ReadXX of
      // that type reads it normally.
      if ( dataType == (int)untilDataType ) {
        return true;
      }
      if ( debug == ApexDebugLevel.Full && !done ) {
        Log( "    SkipUntil DataType." + untilDataType );
        done = true;
      }
      if ( dataType == (int)DataType.Token ) {
        // position is the offset of the peeked Token type byte, so adding one gives the offset of
        // the token's short value. For example, a type byte at 10 gives tokenPos 11, which is the
        // right pos for ReplaceShort.
        tokenPos = position + 1;
        token = ReadToken( out flags );
      }
      else {
        SkipOneData(true);
      }
    }

    return false;
  } // SkipUntil

  // skip until we find a token
  public bool SkipUntilToken() {
    return SkipUntil( DataType.Token );
  }

  // skip until we hit the end of the stream
  public void SkipWholeStream() {
    while ( PeekDataType() >= 0 ) { // PeekDataType returns -1 on end of stream
      SkipOneData(false);
    }
  }

  // handy when you don't need this event
  public void SkipOneData ( bool logSkips = true ) {
    int dataType = PeekDataType();
    if ( debug == ApexDebugLevel.Full && logSkips ) {
      Log( "    Skipping DataType." + (DataType)dataType );
    }
    string errorStr;

    switch ( dataType ) {
    case (int)DataType.Token:       ReadToken(); break;
    case (int)DataType.Bool:        ReadBool(); break;
    case (int)DataType.Byte:        ReadByte(); break;
    case (int)DataType.Short:       ReadShort(); break;
    case (int)DataType.Int:         ReadInt(); break;
    case (int)DataType.Long:        ReadLong(); break;
    case (int)DataType.Float:       ReadFloat(); break;
    case (int)DataType.Double:      ReadDouble(); break;
    case (int)DataType.String:      ReadString(); break;
    case (int)DataType.Vector2:     ReadVector2(); break;
    case (int)DataType.Vector3:     ReadVector3(); break;
    case (int)DataType.ByteArray:   ReadByteArray(); break;
    case (int)DataType.ShortArray:  ReadShortArray(); break;
    case (int)DataType.IntArray:    ReadIntArray(); break;
    case (int)DataType.FloatArray:  ReadFloatArray(); break;
    case (int)DataType.Vector2Array:ReadVector2Array(); break;
    case (int)DataType.Vector3Array:ReadVector3Array(); break;
    case (int)DataType.Quaternion:  ReadQuaternion(); break;
    // A null transform makes the read discard the values.
    case (int)DataType.Transform:   ReadTransform( null ); break;
    case (int)DataType.PosRot:      ReadPosRot( null ); break;
    case (int)DataType.Color:       ReadColor(); break;
    case (int)DataType.Mesh:        ReadMesh(); break;
    case (int)DataType.ObjectId:    ReadObjectId(); break;
    case (int)DataType.ObjectRef:   { GameObject obj; ReadObjectRef(out obj, null, null, true); } break;
    case (int)DataType.Blob:        StreamBlob.Read( this ); break;

    // The end of stream (-1) also lands here and throws, which is why SkipWholeStream checks the
    // peek first.
    default:
      errorStr = "ApexStreamer.SkipOneData(): received unknown data type " + dataType + " at position " + position + ", can't skip";
      LogError( errorStr );
      throw new Exception( errorStr );
    }
  }






  // Define new WriteXX functions just below the following line:
  // vvvvvvvvvvvvvv vvvvvvvvvvvvvv vvvvvvvvvvvvvvv vvvvvvvvvvvvvv vvvvvvvvvvvvvvv


  // PeekDataType() returns -1 to indicate end of stream, which is different from values from DataType.
  public int PeekDataType() {
    if ( peekedDataType >= 0 ) {
      return peekedDataType;
    }

    // reader must be non-null here. This is a read-side call only.
    if ( IsEndOfStream() ) {
      return -1;
    }

    // A peek consumes the type byte and caches it, so repeated peeks return the same value without
    // advancing. The matching ReadDataType clears it.
    peekedDataType = reader.ReadByte();
    return peekedDataType;
  }



  // 'streamed' blob: can't load these til after all files loaded, so we can resolve object references after they're loaded
  // used to read/write entire serialized blocks from one file to another (for multiplayer Load<->Save)
  // it's up to clients to know how to read/write with ApexStreamer.

  // functions for writing in client's preferred format...(just the DataType token)
  public void WriteTypeOnBlobData( DataType type ) {
    WriteDataType( type );
  }
  public void WriteBlobType() {
    WriteDataType( DataType.Blob );
  }

  // functions for reading in client's preferred format...(just the DataType token)
  public bool ReadTypeOnBlobData( DataType type ) {
    return ReadDataType( type );
  }
  public void ReadBlobType() {
    ReadDataType( DataType.Blob );
  }


  public BinaryReader GetReader() {
    return reader;
  }




  // just writes the type out
  private void WriteDataType ( DataType dataType ) {
    writer.Write( (byte)dataType );
  }

  // If the stream is expected to be in dataType, return true for success.
  // Else print out an error and skip the conflicting data (unless at end of stream)
  private bool ReadDataType ( DataType expectedType ) {
    int dataType = PeekDataType();

    // return -1 at end of stream...
    if ( dataType < 0 ) {
      string str = "ApexStreamer.ReadDataType(): reached end of stream at position " + position + ", expected data type DataType." + expectedType + " (" + (byte)expectedType + ")";
      LogError( str );
      throw new Exception( str );
    }

    // detect stream errors
    if ( dataType <= (int)DataType.Start || dataType >= (int)DataType.End ) {
      string str = "ApexStreamer.ReadDataType(): received unknown data type " + dataType + " at position " + position + ", expected DataType." + expectedType + " (" + (byte)expectedType + ")";
      LogError( str );
      throw new Exception( str );
    }

    if ( dataType != (int)expectedType ) {
      string str = "ApexStreamer.ReadDataType(): received DataType." + (DataType)dataType + " (" + dataType + ") at position " + position + ", but expected DataType." + expectedType + " (" + (byte)expectedType + ")";
      LogError( str );
      // SkipOneData consumes the whole mismatched item, including its payload and its pending
      // peek, so the stream is left at the next item's type byte before false is returned.
      SkipOneData(true);
      return false;
    }

    // the peek was satisfied by this read
    peekedDataType = -1;

    return true;
  }


  // Tokens are used in section headers to identify the section.
  // Flags can be ORed into token. flagMask allows client to specify how many bits are used
  // in a particular section of a particular file, just for sanity-checking (and logging).
  public void WriteToken ( short token, short flags = 0 ) {
    WriteDataType( DataType.Token );

    // Token and flag bits share one short, so token numbers must not use bits inside the reader's
    // flagMask.
    token |= flags; // we don't check flags against flagMask when writing
    writer.Write( token );
  }

  // if flagMask specifies masked flag bits there is no way for client to know those
  // unless we return it. flags is optionally output.
  public short ReadToken ( out short flags ) {
    if ( !ReadDataType( DataType.Token ) ) {
      flags = (short)0;
      return (short)0;
    }
    short token = reader.ReadInt16();
    // The flag bits are split off the raw short. With flagMask 0x0300, a raw 0x0305 gives flags
    // 0x0300 and token 5.
    flags = (short)(token & flagMask);
    token &= (short)~flagMask;

    if ( debug == ApexDebugLevel.Full ) {
      string str = "ReadToken ";
      if ( tokenNameCB != null ) {
        str += tokenNameCB( token );
      }
      str += "(" + token + ")";
      if ( flagMask != 0 ) {
        str += ", flags " + flags.ToString("X");
        if ( flagNamesCB != null ) {
          str += ": " + flagNamesCB( flags );
        }
      }
      str += ", [stream pos " + position + "]";
      Log( str );
    }

    return token;
  }

  public short ReadToken() {
    short flags;
    return ReadToken( out flags );
  }


  public void WriteBool ( bool value ) {
    WriteDataType( DataType.Bool );
    writer.Write( value );
  }

  public bool ReadBool ( string label = null ) { // label can be null for "don't care"
    ReadDataType( DataType.Bool );
    bool value = reader.ReadBoolean();

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadBool " + label + " = " + value );
    }

    return value;
  }



  public void WriteByte ( byte value ) {
    WriteDataType( DataType.Byte );
    writer.Write( value );
  }

  public byte ReadByte ( string label = null ) { // label can be null for "don't care"
    ReadDataType( DataType.Byte );
    byte result = reader.ReadByte();

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadByte " + label + " = " + result );
    }

    return result;
  }



  public void WriteShort ( short value ) {
    WriteDataType( DataType.Short );
    writer.Write( value );
  }

  public short ReadShort ( string label = null ) { // label can be null for "don't care"
    ReadDataType( DataType.Short );
    short result = reader.ReadInt16();

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadShort " + label + " = " + result );
    }

    return result;
  }


  public void WriteInt ( int value ) {
    WriteDataType( DataType.Int );
    writer.Write( value );
  }

  public int ReadInt ( string label = null ) { // label can be null for "don't care"
    ReadDataType( DataType.Int );
    int value = reader.ReadInt32();

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadInt " + label + " = " + value );
    }

    return value;
  }



  public void WriteLong ( long value ) {
    WriteDataType( DataType.Long );
    writer.Write( value );
  }

  public long ReadLong () {
    ReadDataType( DataType.Long );
    long value = reader.ReadInt64();

    return value;
  }



  public void WriteFloat ( float value ) {
    WriteDataType( DataType.Float );
    writer.Write( value );
  }

  public float ReadFloat ( string label = null ) { // label can be null for "don't care"
    ReadDataType( DataType.Float );
    float value = Utils.Validate( reader.ReadSingle() );

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadFloat " + label + " = " + value );
    }

    return value;
  }


  public void WriteDouble ( double value ) {
    WriteDataType( DataType.Double );
    writer.Write( value );
  }

  public double ReadDouble () {
    ReadDataType( DataType.Double );
    double value = reader.ReadDouble();

    return value;
  }


  public void WriteString ( string str ) {
    WriteDataType( DataType.String );

    // A null string is written as "" and ReadString turns "" back into null, so both null and ""
    // arrive as null.
    if ( str == null ) {
      // avoid BinaryWriter's confusion over writing null strings
      str = "";
    }

    writer.Write( str );
  }

  public string ReadString ( string label = null ) { // label can be null for "don't care"
    ReadDataType( DataType.String );
    string str = reader.ReadString(); // "" yields null

    if ( str == "" ) {
      str = null;
    }

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadString " + label + " = " + (str != null ? str : "null") );
    }

    return str;
  }



  public void WriteVector2 ( Vector2 vec, bool writeDataType = true ) { // arrays optimization requires !writeDataType
    if ( writeDataType ) {
      WriteDataType( DataType.Vector2 );
    }

    writer.Write( vec.x );
    writer.Write( vec.y );
  }

  public Vector2 ReadVector2 ( string label = null, bool readDataType = true ) { // label can be null for "don't care"; arrays require readDataType==false
    if ( readDataType ) {
      ReadDataType( DataType.Vector2 );
    }

    float x = Utils.Validate( reader.ReadSingle() );
    float y = Utils.Validate( reader.ReadSingle() );
    Vector2 newValue = new Vector2( x, y );

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadVector2 " + label + " = " + newValue.ToString("f3") );
    }

    return newValue;
  }



  public void WriteVector3 ( Vector3 vec, bool writeDataType = true ) { // arrays optimization requires !writeDataType
    if ( writeDataType ) {
      WriteDataType( DataType.Vector3 );
    }

    writer.Write( vec.x );
    writer.Write( vec.y );
    writer.Write( vec.z );
  }

  public Vector3 ReadVector3 ( string label = null, bool readDataType = true, bool needValidate = true ) { // label can be null for "don't care"; arrays require readDataType==false
    if ( readDataType ) {
      ReadDataType( DataType.Vector3 );
    }

    // needValidate false passes the raw floats through without Utils.Validate.
    float x = needValidate ? Utils.Validate( reader.ReadSingle() ) : reader.ReadSingle();
    float y = needValidate ? Utils.Validate( reader.ReadSingle() ) : reader.ReadSingle();
    float z = needValidate ? Utils.Validate( reader.ReadSingle() ) : reader.ReadSingle();
    Vector3 newValue = new Vector3( x, y, z );

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadVector3 " + label + " = " + newValue.ToString("f3") );
    }

    return newValue;
  }


  // reads an array count and checks that the stream holds that many elements
  private int ReadArrayLength ( int elementSize, string name ) {
    // This relies on the base stream reporting Length, which holds for the file and memory streams
    // opened here.
    int len = reader.ReadInt32();
    Stream _stream = reader.BaseStream;
    long remaining = _stream.Length - _stream.Position;
    // The product is taken in long so a corrupt count cannot overflow int. For example, 0x40000000
    // Vector3 elements need 12 GB and would wrap in 32 bits. Rejecting it here throws before the
    // array is allocated.
    if ( len < 0 || (long)len * elementSize > remaining ) {
      string str = "ApexStreamer." + name + "(): invalid length " + len + " at position " + position + ", " + remaining + " bytes remaining";
      LogError( str );
      throw new Exception( str );
    }
    return len;
  }

  // byte[] requires Int32 length prefix, Int16 is too low
  public void WriteByteArray ( byte[] array ) {
    WriteDataType( DataType.ByteArray );

    // A null array is written with length 0 and read back as an empty array, not null.
    int len = array != null ? array.Length : 0;
    writer.Write( len );

    if ( len > 0 ) {
      writer.Write( array );
    }
  }

  // returned length may be 0
  public byte[] ReadByteArray () {
    ReadDataType( DataType.ByteArray );

    int len = ReadArrayLength( 1, "ReadByteArray" );
    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadByteArray len " + len );
    }

    // ReadArrayLength has already checked that len bytes remain, so a full array comes back.
    return reader.ReadBytes(len);
  }


  // short[] requires Int32 length prefix, Int16 is too low
  public void WriteShortArray ( short[] array ) {
    WriteDataType( DataType.ShortArray );

    int len = array != null ? array.Length : 0;
    writer.Write( len );

    for ( int i = 0; i < len; i++ ) {
      writer.Write( array[i] );
    }
  }

  // returned length may be 0
  public short[] ReadShortArray () {
    ReadDataType( DataType.ShortArray );

    int len = ReadArrayLength( 2, "ReadShortArray" );
    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadShortArray len " + len );
    }

    short[] array = new short[len];
    for ( int i = 0; i < len; i++ ) {
      array[i] = reader.ReadInt16();
    }
    return array;
  }


  // int[] requires Int32 length prefix, Int16 is too low
  public void WriteIntArray ( int[] array ) {
    WriteDataType( DataType.IntArray );

    int len = array != null ? array.Length : 0;
    writer.Write( len );

    for ( int i = 0; i < len; i++ ) {
      writer.Write( array[i] );
    }
  }

  // returned length may be 0
  public int[] ReadIntArray () {
    ReadDataType( DataType.IntArray );

    int len = ReadArrayLength( 4, "ReadIntArray" );
    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadIntArray len " + len );
    }

    int[] array = new int[len];
    for ( int i = 0; i < len; i++ ) {
      array[i] = reader.ReadInt32();
    }
    return array;
  }



  // float[] requires Int32 length prefix, Int16 is too low
  public void WriteFloatArray ( float[] array ) {
    WriteDataType( DataType.FloatArray );

    int len = array != null ? array.Length : 0;
    writer.Write( len );

    for ( int i = 0; i < len; i++ ) {
      writer.Write( array[i] );
    }
  }

  // returned length may be 0
  public float[] ReadFloatArray ( string label = null ) {
    ReadDataType( DataType.FloatArray );

    int len = ReadArrayLength( 4, "ReadFloatArray" );
    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadFloatArray " + label + ", len " + len );
    }

    float[] array = new float[len];
    for ( int i = 0; i < len; i++ ) {
      array[i] = Utils.Validate( reader.ReadSingle() );
    }
    return array;
  }


  // Vector2[] requires Int32 length prefix, Int16 is too low
  public void WriteVector2Array ( Vector2[] array ) {
    WriteDataType( DataType.Vector2Array );

    int len = array != null ? array.Length : 0;
    writer.Write( len );

    for ( int i = 0; i < len; i++ ) {
      // Elements are written untagged, 8 bytes each, which is the element size ReadVector2Array
      // passes to ReadArrayLength.
      WriteVector2( array[i], false );
    }
  }

  // returned length may be 0
  public Vector2[] ReadVector2Array () {
    ReadDataType( DataType.Vector2Array );

    int len = ReadArrayLength( 8, "ReadVector2Array" );
    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadVector2Array len " + len );
    }

    Vector2[] array = new Vector2[len];
    for ( int i = 0; i < len; i++ ) {
      array[i] = ReadVector2(null, false);
    }
    return array;
  }


  // Vector3[] requires Int32 length prefix, Int16 is too low
  public void WriteVector3Array ( Vector3[] array ) {
    WriteDataType( DataType.Vector3Array );

    int len = array != null ? array.Length : 0;
    writer.Write( len );

    for ( int i = 0; i < len; i++ ) {
      // Elements are written untagged, 12 bytes each, matching the element size in
      // ReadVector3Array.
      WriteVector3( array[i], false );
    }
  }

  // returned length may be 0
  public Vector3[] ReadVector3Array () {
    ReadDataType( DataType.Vector3Array );

    int len = ReadArrayLength( 12, "ReadVector3Array" );
    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadVector3Array len " + len );
    }

    Vector3[] array = new Vector3[len];
    for ( int i = 0; i < len; i++ ) {
      array[i] = ReadVector3(null, false);
    }
    return array;
  }



  public void WriteQuaternion ( Quaternion quat, bool writeDataType = true ) { // arrays optimization requires !writeDataType
    if ( writeDataType ) {
      WriteDataType( DataType.Quaternion );
    }

    writer.Write( quat.x );
    writer.Write( quat.y );
    writer.Write( quat.z );
    writer.Write( quat.w );
  }

  public Quaternion ReadQuaternion ( bool readDataType = true ) { // arrays optimization requires readDataType==false
    if ( readDataType ) {
      ReadDataType( DataType.Quaternion );
    }

    float x = Utils.Validate( reader.ReadSingle() );
    float y = Utils.Validate( reader.ReadSingle() );
    float z = Utils.Validate( reader.ReadSingle() );
    float w = Utils.Validate( reader.ReadSingle() );
    Quaternion newValue = new Quaternion( x, y, z, w );

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadQuaternion " + newValue + ", angles " + newValue.eulerAngles );
    }

    return newValue;
  }


  // Local position+rotation can be streamed for a whole tree so requires just one Vector3+Quat
  // per xform. This function is good for
  // moving animated objects that don't use scale, like trains on tracks.
  public void WritePosRot ( Transform xform ) {
    WriteDataType( DataType.PosRot );

    // Untagged members keep the item at a fixed size: 1 type byte + 12 position + 16 rotation = 29
    // bytes.
    WriteVector3( xform.localPosition, false );
    WriteQuaternion( xform.localRotation, false );
  }

  // xform may be null to skip the data
  public void ReadPosRot ( Transform xform, bool applyReadOffset = false ) {
    ReadDataType( DataType.PosRot );

    // position may be offset when reading
    Vector3 position = ReadVector3( null, false );
    // Only position is offset. Rotation and scale are stored as written.
    if ( applyReadOffset ) {
      position += readOffset;
    }
    Quaternion rotation = ReadQuaternion( false );

    if ( xform != null ) {
      xform.localPosition = position;
      xform.localRotation = rotation;
    }

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadPosRot " + xform );
    }

  }



  // local-relative position+rotation+scale.
  // Prefer WritePosRot if scale is never changing for the same xform.
  public void WriteTransform ( Transform xform ) {
    WriteDataType( DataType.Transform );

    // Fixed layout: 1 type byte + 12 position + 16 rotation + 12 scale = 41 bytes.
    WriteVector3( xform.localPosition, false );
    WriteQuaternion( xform.localRotation, false );
    WriteVector3( xform.localScale, false );
  }

  // xform may be null to skip the data
  public void ReadTransform ( Transform xform, bool applyReadOffset = false ) {
    ReadDataType( DataType.Transform );

    // position may be offset when reading...
    Vector3 position = ReadVector3( null, false );
    if ( applyReadOffset ) {
      position += readOffset;
    }
    Quaternion rotation = ReadQuaternion( false );
    Vector3 scale = ReadVector3( null, false );

    if ( xform != null ) {
      xform.localPosition = position;
      xform.localRotation = rotation;
      xform.localScale = scale;
    }

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   Read Transform " + xform );
    }
  }



  // color as four RGBA bytes
  public void WriteColor ( Color32 col ) {
    WriteDataType( DataType.Color );

    writer.Write( col.r );
    writer.Write( col.g );
    writer.Write( col.b );
    writer.Write( col.a );
  }

  public Color32 ReadColor () {
    ReadDataType( DataType.Color );

    byte r = reader.ReadByte();
    byte g = reader.ReadByte();
    byte b = reader.ReadByte();
    byte a = reader.ReadByte();
    Color32 result = new Color32( r, g, b, a );

    if ( debug == ApexDebugLevel.Full ) {
      Log( "   ReadColor " + result );
    }

    return result;
  }




  // name, vertices, normals, uvs and triangles of a mesh
  public void WriteMesh ( Mesh mesh ) {
    WriteDataType( DataType.Mesh );
    // The order is fixed: name, vertices, normals, uv, triangles. Each array carries its own type
    // tag and length.
    WriteString( mesh.name );
    WriteVector3Array( mesh.vertices );
    WriteVector3Array( mesh.normals );
    WriteVector2Array( mesh.uv );
    WriteIntArray( mesh.triangles );
  }

  public Mesh ReadMesh() {
    ReadDataType( DataType.Mesh );

    if ( debug == ApexDebugLevel.Full ) {
      Log( "  ReadMesh" );
    }

    // Vertices are assigned before triangles because Unity rejects triangle indices outside the
    // current vertex array. The field order must match WriteMesh.
    Mesh tmp = new Mesh();
    tmp.name = ReadString();
    tmp.vertices = ReadVector3Array();
    tmp.normals = ReadVector3Array();
    tmp.uv = ReadVector2Array();
    tmp.triangles = ReadIntArray();

    return tmp;
  }


  // map old ID to possibly new value
  private int MapId( int oldId ) {
    int newId = oldId;

    // only remap if requested
    if ( allocateNewIds && oldId >= 0 ) {
      // make sure mapping exists
      if ( idMap == null ) {
        idMap = new Dictionary<int, int>();
      }

      // Within one stream, the same old ID always maps to the same new ID. An ObjectId and later
      // ObjectRefs to it therefore agree. For example, if 1001 is first seen and allocated a new
      // ID, every later 1001 gets that same ID.
      if ( !idMap.TryGetValue( oldId, out newId ) ) {
        // alloc a new local id
        newId = Multiplayer.AllocateLocalId();
        idMap.Add( oldId, newId );
      }
    }

    return newId;
  }

  // save by viewID:
  public void WriteObjectId( GameObject obj, DataType dataType = DataType.ObjectId ) {
    WriteDataType( dataType );
    int id = -1;

    // A null object, or one without a PhotonView, is written as -1, which ReadObjectRef reads back
    // as a null reference.
    if ( obj != null ) {
      PhotonView phView = obj.GetComponent<PhotonView>();
      if ( phView == null ) {
        LogError( "ApexStreamer.WriteObjectId(GameObject) failed: no PhotonView");
      }
      else {
        id = phView.viewID;
      }
    }

    writer.Write( id );
  }
  public void WriteObjectRef( GameObject obj ) {
    WriteObjectId( obj, DataType.ObjectRef );
  }

  // overrides previous ID:
  public int ReadObjectId( GameObject obj = null ) {
    ReadDataType( DataType.ObjectId );
    int oldId = reader.ReadInt32();
    int newId = MapId( oldId );

    if ( debug == ApexDebugLevel.Full ) {
      Log( "  ReadObjectId: id " + Multiplayer.NetIdToString( newId ) + ", mapped from " + Multiplayer.NetIdToString( oldId ) );
    }

    // Only positive IDs are assigned to the object. -1 and 0 leave its current net ID alone.
    if ( obj != null && newId > 0 ) {
      Multiplayer.SetNetId( obj, newId );
    }

    return newId;
  }

  // populate an object* that might rewrite its ID:
  // if 'skipping' is true, the object is not looked up.
  // returns false for a null reference (-1), true otherwise.
  public bool ReadObjectRef( out GameObject obj, string context = null, List<string> errors = null, bool skipping = false ) {
    ReadDataType( DataType.ObjectRef );
    obj = null;
    int oldId = reader.ReadInt32();
    int newId = MapId( oldId );

    if ( debug == ApexDebugLevel.Full ) {
      Log( "  ReadObjectRef: id " + Multiplayer.NetIdToString( newId ) + ", mapped from " + Multiplayer.NetIdToString( oldId ) );
    }

    // -1 means no object was written
    if ( newId == -1 ) {
      return false;
    }

    // When skipping, no lookup is done and obj stays null. SkipOneData relies on this to step over
    // references that may not resolve yet.
    if ( !skipping ) {
      // find existing object
      obj = Multiplayer.Find( newId );

      if ( obj == null ) {
        string errorStr = "ReadObjectRef: id " + newId + " not found, mapped from " + oldId;
        if ( context != null ) {
          errorStr = context + ": " + errorStr;
        }
        LogError( "===> ERROR: " + errorStr );
        if ( errors != null ) {
          errors.Add( errorStr );
        }
      }
    }

    // A reference that is not found still returns true. obj is then null and the error is logged
    // and added to errors if a list was given.
    return true;
  }





  // vvvvvvvvvvvvvv vvvvvvvvvvvvvvvvv vvvvvvvvvvvvvvv vvvvvvvvvvvvvvvvv vvvvvvvvvvvvvvv
  // Define new WriteXX functions just above this line ^^^^^^^^^^^^^^ ^^^^^^^^^^^^^^^



  // for sample progress bar
  public float GetProgress() {
    if ( www != null ) {
      // writer and www both set means an upload. reader and www mean a download. Anything else
      // reports 0.
      if ( writer != null ) {
        // uploading to server
        return www.uploadProgress;
      }
      if ( reader != null ) {
        // downloading from server
        return www.progress;
      }
    }
    return 0f;
  }


  // Input is of host endianness; output is little-endian.
  public static byte[] ShortToBytes( short val ) {
    byte[] bytes = BitConverter.GetBytes( val );
    if ( !BitConverter.IsLittleEndian ) {
      Array.Reverse( bytes );
    }
    return bytes;
  }

  public static byte[] IntToBytes( int val ) {
    byte[] bytes = BitConverter.GetBytes( val );
    if ( !BitConverter.IsLittleEndian ) {
      Array.Reverse( bytes );
    }
    return bytes;
  }


  public static bool ReplaceData( ref byte[] data, int pos, byte[] newData ) {
    int newLen = newData.Length;
    // Returns false and leaves data unchanged when newData would run past the end.
    if ( pos+newLen > data.Length ) {
      return false;
    }
    for ( int i = 0; i < newLen; i++ ) {
      data[pos+i] = newData[i];
    }
    return true;
  }

  // can compute offset with data.Length and modify last bytes to account for optional data
  public static bool ReplaceShort( ref byte[] data, int pos, short newVal ) {
    // pos must be the offset of the value, one past its type byte. For example, a Short item whose
    // type byte is at 20 is patched with ReplaceShort(data, 21, v).
    return ReplaceData( ref data, pos, ApexStreamer.ShortToBytes(newVal) );
  }

  public static bool ReplaceInt( ref byte[] data, int pos, int newVal ) {
    // As with ReplaceShort, pos is one past the Int item's type byte. Four bytes are replaced.
    return ReplaceData( ref data, pos, ApexStreamer.IntToBytes(newVal) );
  }


  // logs the contents of a byte[] stream, e.g. multiplayer event data
  public static void LogData( ref byte[] data, short _flagMask = 0, TokenNameCB _tokenNameCB = null, FlagNamesCB _flagNamesCB = null, ApexDebugLevel _debug = ApexDebugLevel.Full, string title = null ) {
    if ( title != null ) {
      Utils.Log( "LogData: " + title );
    }

    ApexStreamer logStream = new ApexStreamer( Vector3.zero, _debug );
    logStream.flagMask = _flagMask;
    logStream.tokenNameCB = _tokenNameCB;
    logStream.flagNamesCB = _flagNamesCB;

    if ( logStream.StartLoad( ref data, "LogData: " + title ) ) {
      // With the Full debug level, each skipped item goes through its ReadXX function, which logs
      // it with labels from the callbacks.
      logStream.SkipWholeStream(); // handy for debugging outgoing data
    }
  }



} // class ApexStreamer
