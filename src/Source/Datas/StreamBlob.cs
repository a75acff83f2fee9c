/*
 * Holds named fields, each a string or an int array, and serializes them to and from an Apex
 * stream. Write emits a blob type marker, the entry count, then for each entry its name, a type
 * tag and its value. Read follows the same order, using the tag to choose a reader from
 * READER_MAP.
 */
using System;
using System.Collections.Generic;

public sealed class StreamBlob {
  interface BlobEntry
  {
    ApexStreamer.DataType dataType { get; }
    void Write(ApexFormat io);
  }

  interface BlobStream
  {
    BlobEntry ReadEntry(ApexStreamer io);
  }

  abstract class Entry<T> : BlobEntry
  {
    public T value;

    public abstract ApexStreamer.DataType dataType { get; }

    public abstract void Write(ApexFormat io);
  }

  class StringEntry : Entry<string>, BlobStream
  {
    public override ApexStreamer.DataType dataType => ApexStreamer.DataType.String;

    public BlobEntry ReadEntry(ApexStreamer io) => new StringEntry {
      value = io.ReadString()
    };

    public override void Write(ApexFormat io)
    {
      io.WriteString(this.value);
    }
  }

  class IntArrayEntry : Entry<int[]>, BlobStream
  {
    public override ApexStreamer.DataType dataType => ApexStreamer.DataType.IntArray;

    public BlobEntry ReadEntry(ApexStreamer io) => new IntArrayEntry {
      value = io.ReadIntArray()
    };

    public override void Write(ApexFormat io)
    {
      io.WriteIntArray(this.value);
    }
  }

  /// <summary>
  /// Prototype instances keyed by type tag; their ReadEntry builds a new entry from the stream, so
  /// the prototypes' own value stays unset.
  /// </summary>
  static Dictionary<ApexStreamer.DataType, BlobStream> READER_MAP = new Dictionary<ApexStreamer.DataType, BlobStream> {
    { ApexStreamer.DataType.String, new StringEntry() }
  , { ApexStreamer.DataType.IntArray, new IntArrayEntry() }
  };

  Dictionary<string, BlobEntry> entries = new Dictionary<string, BlobEntry>();

  private void AddEntry(string name, BlobEntry entry) {
    // Dictionary.Add throws on a duplicate name, so each field name can be added only once.
    entries.Add(name, entry);
  }

  public void AddData(string fieldName, string data) => AddEntry(fieldName, new StringEntry{value=data});

  public string GeStringData(string fieldName) {
    if (TryGetEntry<StringEntry>(fieldName) is StringEntry result)
      return result.value;
    return null;
  }

  public void AddData(string fieldName, int[] data) => AddEntry(fieldName, new IntArrayEntry{value=data});

  public int[] GetIntArrayData(string fieldName) {
    if (TryGetEntry<IntArrayEntry>(fieldName) is IntArrayEntry result)
      return result.value;
    return null;
  }

  /// <summary>
  /// A missing name gives null, but a name holding the other entry kind makes the cast throw, e.g.
  /// GeStringData on an int array field.
  /// </summary>
  private T TryGetEntry<T>(string name) where T: class, BlobEntry {
    if (entries.TryGetValue(name, out var entry))
      return (T)entry;
    return null;
  }

  public void Write(ApexFormat io) {
    io.WriteBlobType();

    var numEntries = entries.Count;
    io.WriteInt(numEntries);
    // Entries are written in dictionary enumeration order, and Read adds them back in stream
    // order.
    foreach (var kvp in entries) {
      var entry = kvp.Value;
      io.WriteString(kvp.Key);
      io.WriteTypeOnBlobData(entry.dataType);
      entry.Write(io);
    }
  }

  public static StreamBlob Read(ApexStreamer io) {
    var result = new StreamBlob();

    io.ReadBlobType();
    var numEntries = io.ReadInt();
    // A zero or negative count reads no entries.
    for (int i = 0; i < numEntries; i++) {
      var entryName = io.ReadString();

      // The tag is only peeked here; reading the value is left to the chosen entry reader.
      var type = (ApexStreamer.DataType)io.PeekDataType();
      if (READER_MAP.TryGetValue(type, out var entryReader)) {
        var entry = entryReader.ReadEntry(io);
        result.AddEntry(entryName, entry);
      }
    }
    return result;
  }
}
