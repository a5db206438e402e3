/*
 * Reads a TIFF or BigTIFF container, from a file handle or an in-memory byte array, into a flat
 * list of image directories, and decodes single tiles or strips on request. Open and FromBytes
 * build the instance and run Parse once. Parse reads the header to fix byte order and format, then
 * walks the directory chain and any sub-directory chains, and fills each directory through the tag
 * readers. ReadRawBlock and DecodeBlock then use the stored offsets and byte counts, and rely on
 * the byte order chosen during parsing. A thread-locked cache of keyed byte arrays, bounded by
 * total bytes, sits alongside.
 */
using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;
using TiffIfd;
namespace JalteTia.Core.Raster;

public sealed class TiffFile:IDisposable
{
    /// <summary>
    /// Exactly one of _handle and _data is set: a file-backed instance has only the handle, a
    /// byte-backed one only the array.
    /// </summary>
    private readonly SafeFileHandle? _handle;
    private readonly byte[]? _data;
    private bool _disposed;
    private readonly string _path;
    private readonly long _length;
    private bool _littleEndian,_bigTiff;
    private IReadOnlyList<TiffDirectory>_directories=Array.Empty<TiffDirectory>();
    private TiffFile(string path,SafeFileHandle? handle,byte[]? data){_path=path;_handle=handle;_data=data;_length=handle!=null?RandomAccess.GetLength(handle):data!.LongLength;}
    public string Path=>_path;public long Length=>_length;
    public bool LittleEndian{get=>_littleEndian;private set=>_littleEndian=value;}
    public bool BigTiff{get=>_bigTiff;private set=>_bigTiff=value;}
    public IReadOnlyList<TiffDirectory>Directories{get=>_directories;private set=>_directories=value;}
    /// <summary>
    /// Parse never leaves Directories empty, so the fallback to the first directory always exists
    /// once construction has finished.
    /// </summary>
    public TiffDirectory Main=>Directories.FirstOrDefault(d=>!d.IsReduced&&!d.IsMask)??Directories[0];
    /// <summary>
    /// Sorted widest first, so directories of width 512, 2048 and 1024 come out as 2048, 1024, 512.
    /// </summary>
    public IReadOnlyList<TiffDirectory>Overviews{get{var list=new List<TiffDirectory>();list.AddRange(Directories.Where(IsOverview).OrderByDescending(d=>d.Width));return list.AsReadOnly();}}
    /// <summary>
    /// Matches on dimensions only and returns the first usable mask with the same width and height.
    /// </summary>
    public TiffDirectory? MaskOf(TiffDirectory image)=>Directories.FirstOrDefault(d=>d.IsMask&&d.Width==image.Width&&d.Height==image.Height&&d.Unsupported==null);
    /// <summary>
    /// "II" means little-endian, with the version in byte 2. "MM" means big-endian, with the
    /// version in byte 3. Version 42 is classic TIFF and 43 is BigTIFF.
    /// </summary>
    public static bool IsTiff(ReadOnlySpan<byte>header)=>header.Length>=4&&((header[0]==0x49&&header[1]==0x49&&header[3]==0&&(header[2]==42||header[2]==43))||(header[0]==0x4D&&header[1]==0x4D&&header[2]==0&&(header[3]==42||header[3]==43)));
    public static TiffFile Open(string path)
    {
        var handle=File.OpenHandle(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete,FileOptions.RandomAccess);
        // If parsing throws, the handle is disposed here. On success the instance owns it until
        // Dispose.
        try{var file=new TiffFile(path,handle,null);file.Parse();return file;}
        catch{handle.Dispose();throw;}
    }
    public static TiffFile FromBytes(byte[]bytes,string path="")
    {
        var file=new TiffFile(path,null,bytes);file.Parse();return file;
    }
    public void Dispose(){if(!_disposed){_disposed=true;_handle?.Dispose();}}
    internal void ReadAt(long offset,Span<byte>buffer)
    {
        if(offset<0||offset+buffer.Length>Length)throw new InvalidDataException(wa.aab.fq());
        // The in-memory path returns before the disposed check, so byte-backed instances keep
        // reading after Dispose.
        if(_data!=null){_data.AsSpan((int)offset,buffer.Length).CopyTo(buffer);return;}
        ObjectDisposedException.ThrowIf(_disposed,this);
        int done=0;
        // RandomAccess.Read may return fewer bytes than asked, so this loops until the buffer is
        // full. A zero read means the file ended early.
        while(done<buffer.Length){int read=RandomAccess.Read(_handle!,buffer[done..],offset+done);if(read<=0)throw new InvalidDataException(wa.aab.fR());done+=read;}
    }
    private byte[]ReadBytes(long offset,long count)
    {
        // The count must fit in an int because the result is one array.
        if(count<0||count>int.MaxValue)throw new InvalidDataException(wa.aab.fr());
        var buffer=new byte[count];ReadAt(offset,buffer);return buffer;
    }
    private ushort ReadUInt16(ReadOnlySpan<byte>s)=>LittleEndian?BinaryPrimitives.ReadUInt16LittleEndian(s):BinaryPrimitives.ReadUInt16BigEndian(s);
    private uint ReadUInt32(ReadOnlySpan<byte>s)=>LittleEndian?BinaryPrimitives.ReadUInt32LittleEndian(s):BinaryPrimitives.ReadUInt32BigEndian(s);
    private ulong ReadUInt64(ReadOnlySpan<byte>s)=>LittleEndian?BinaryPrimitives.ReadUInt64LittleEndian(s):BinaryPrimitives.ReadUInt64BigEndian(s);
    private double ReadDouble(ReadOnlySpan<byte>s)=>LittleEndian?BinaryPrimitives.ReadDoubleLittleEndian(s):BinaryPrimitives.ReadDoubleBigEndian(s);
    private float ReadFloat(ReadOnlySpan<byte>s)=>LittleEndian?BinaryPrimitives.ReadSingleLittleEndian(s):BinaryPrimitives.ReadSingleBigEndian(s);
    /// <summary>Byte size of one TIFF type code (1 byte if unknown).</summary>
    internal static int TypeSize(ushort type)=>type switch{1 or 2 or 6 or 7=>1,3 or 8=>2,4 or 9 or 11 or 13=>4,5 or 10 or 12 or 16 or 17 or 18=>8,_=>1};
    private void Parse()
    {
        // 16 bytes covers the BigTIFF header; classic TIFF uses only the first 8.
        Span<byte>header=stackalloc byte[16];
        if(Length<8)throw new InvalidDataException(wa.aab.fS());
        // Reads at most Length bytes, so a file of 8 to 15 bytes passes the bounds check in
        // ReadAt.
        ReadAt(0,header[..(int)Math.Min(16,Length)]);
        if(!IsTiff(header))throw new InvalidDataException(wa.aab.fS());
        // Byte order must be set before any ReadUInt helper runs, since they all consult it.
        LittleEndian=header[0]==0x49;
        ushort magic=ReadUInt16(header[2..]);BigTiff=magic==43;
        long first;
        if(BigTiff)
        {
            // In a BigTIFF header, bytes 4 and 5 hold the offset size, which must be 8. The first
            // directory offset is the 64-bit value at byte 8.
            if(Length<16||ReadUInt16(header[4..])!=8)throw new InvalidDataException(wa.aab.fs());
            first=(long)ReadUInt64(header[8..]);
        }
        else first=(long)ReadUInt32(header[4..]);
        var dirs=new List<TiffDirectory>();
        var seen=new HashSet<long>();
        // The walk stops on a zero offset, an offset past the end, a repeated offset, or 4096
        // directories. seen is shared with the sub-chains, so loops between chains also end.
        for(long offset=first;offset>0&&offset<Length&&seen.Add(offset)&&dirs.Count<4096;)
        {
            var (dir,next,extras)=ReadDirectory(offset);dirs.Add(dir);
            // Sub-directories from tag 330 are inserted straight after their parent, each followed
            // along its own next chain. Their own sub-directory lists are dropped.
            foreach(long extra in extras)
                for(long m=extra;m>0&&m<Length&&seen.Add(m)&&dirs.Count<4096;){var (subDir,subNext,_)=ReadDirectory(m);dirs.Add(subDir);m=subNext;}
            offset=next;
        }
        if(dirs.Count==0)throw new InvalidDataException(wa.aab.fT());
        // Index is the position in this flattened order.
        for(int i=0;i<dirs.Count;i++)dirs[i].Index=i;
        Directories=dirs;
    }
    private (TiffDirectory dir,long next,long[] subIfds) ReadDirectory(long offset)
    {
        // Classic TIFF uses a 2-byte entry count, 12-byte entries and a 4-byte value field.
        // BigTIFF uses 8, 20 and 8.
        int chainBytesPerEntry=BigTiff?8:2,entrySize=BigTiff?20:12,valueSize=BigTiff?8:4;
        Span<byte>count=stackalloc byte[8];
        ReadAt(offset,count[..chainBytesPerEntry]);
        long n=BigTiff?(long)ReadUInt64(count):(long)ReadUInt16(count);
        if(n<=0||n>10000)throw new InvalidDataException(wa.aab.ft());
        // One read covers every entry plus the trailing next offset. For classic TIFF with 10
        // entries, that is 124 bytes starting 2 bytes past offset.
        var raw=ReadBytes(offset+chainBytesPerEntry,n*entrySize+valueSize);
        var entries=new Dictionary<ushort,IfdEntry>();
        for(int i=0;i<n;i++)
        {
            var e=raw.AsSpan(i*entrySize,entrySize);
            ushort tag=ReadUInt16(e),type=ReadUInt16(e[2..]);long count2=BigTiff?(long)ReadUInt64(e[4..]):ReadUInt32(e[4..]);
            var valueBytes=e[(BigTiff?12:8)..];
            long size=TypeSize(type)*count2;
            // Values that fit in the value field are copied inline, padding included, with -1 as
            // the offset marker. Otherwise the field holds a file offset. A repeated tag
            // overwrites the earlier entry.
            if(size<=valueSize)entries[tag]=new IfdEntry(type,count2,-1,valueBytes[..valueSize].ToArray());
            else entries[tag]=new IfdEntry(type,count2,BigTiff?(long)ReadUInt64(valueBytes):ReadUInt32(valueBytes),Array.Empty<byte>());
        }
        var tail=raw.AsSpan((int)(n*entrySize));
        long next=BigTiff?(long)ReadUInt64(tail):ReadUInt32(tail);
        // Populate needs the entry table, and tag 330 is read only after it.
        var dir=new TiffDirectory(entries);Populate(dir);
        long[]subIfds=ReadLongs(dir,330);
        return(dir,next,subIfds);
    }
    private byte[]ReadEntryBytes(IfdEntry entry)
    {
        long size=TypeSize(entry.Type)*entry.Count;
        // The inline copy is cut to the real size, so a single SHORT yields 2 bytes, not 4.
        return entry.ValueOffset>=0?ReadBytes(entry.ValueOffset,size):[..entry.Inline[..(int)size]];
    }
    internal long[]ReadLongs(TiffDirectory dir,ushort tag)
    {
        if(!dir.Entries.TryGetValue(tag,out var entry))return [];
        var bytes=ReadEntryBytes(entry);int s=TypeSize(entry.Type);
        var o=new long[entry.Count];
        for(int i=0;i<entry.Count;i++)
        {
            var v=bytes.AsSpan(i*s,s);
            // Signed types are cast so they sign-extend: an SSHORT stored as 0xFFFF gives -1.
            // Unknown types, ASCII included, give 0.
            o[i]=entry.Type switch{1 or 7=>v[0],6=>(sbyte)v[0],3=>ReadUInt16(v),8=>(short)ReadUInt16(v),4 or 13=>(long)ReadUInt32(v),9=>(int)ReadUInt32(v),16 or 18=>(long)ReadUInt64(v),17=>(long)ReadUInt64(v),_=>0};
        }
        return o;
    }
    internal double[]ReadDoubles(TiffDirectory dir,ushort tag)
    {
        if(!dir.Entries.TryGetValue(tag,out var entry))return [];
        var bytes=ReadEntryBytes(entry);int s=TypeSize(entry.Type);
        var o=new double[entry.Count];
        for(int i=0;i<entry.Count;i++){
            var v=bytes.AsSpan(i*s,s);
            // Rationals divide numerator by denominator, so 72/1 gives 72.0. A zero denominator
            // gives 0 instead of infinity or NaN. Signed rationals cast each half to int first.
            o[i]=entry.Type switch{12=>ReadDouble(v),11=>ReadFloat(v),5=>ReadUInt32(v[4..])==0?0d:ReadUInt32(v)/(double)ReadUInt32(v[4..]),10=>ReadUInt32(v[4..])==0?0d:(int)ReadUInt32(v)/(double)(int)ReadUInt32(v[4..]),3=>ReadUInt16(v),4=>ReadUInt32(v),_=>0d};
        }
        return o;
    }
    /// <summary>
    /// Latin1 maps each byte to one char, and trailing NULs are trimmed.
    /// </summary>
    internal string ReadAscii(TiffDirectory dir,ushort tag)=>dir.Entries.TryGetValue(tag,out var entry)?Encoding.Latin1.GetString(ReadEntryBytes(entry)).TrimEnd('\0'):"";
    internal byte[]?ReadRaw(TiffDirectory dir,ushort tag)=>dir.Entries.TryGetValue(tag,out var entry)?ReadEntryBytes(entry):null;
    private void Populate(TiffDirectory d)
    {
        // Yields the first value of a tag, or fallback when the tag is absent.
        long first(ushort tag,long fallback)=>ReadLongs(d,tag) is{Length:>=1}values?values[0]:fallback;
        // SamplesPerPixel is assigned before the Photometric default reads it: 3 or more samples
        // default to 2, otherwise 1.
        d.Width=(int)first(256,0);d.Height=(int)first(257,0);d.BitsPerSample=(int)first(258,1);d.SamplesPerPixel=(int)first(277,1);d.Compression=(int)first(259,1);d.Photometric=(int)first(262,d.SamplesPerPixel>=3?2:1);d.Planar=(int)first(284,1);d.Predictor=(int)first(317,1);d.SampleFormat=(int)first(339,1);d.SubfileType=(int)first(254,0);
        d.ExtraSamples=ReadLongs(d,338).Select(v=>(int)v).ToArray();
        // Whether a directory is tiled depends only on whether tag 322 is present.
        d.IsTiled=d.Entries.ContainsKey(322);
        if(d.IsTiled){d.BlockWidth=(int)first(322,256);d.BlockHeight=(int)first(323,256);d.Offsets=ReadLongs(d,324);d.ByteCounts=ReadLongs(d,325);}
        else{d.BlockWidth=d.Width;d.BlockHeight=(int)Math.Clamp(first(278,d.Height),1,Math.Max(1,d.Height));d.Offsets=ReadLongs(d,273);d.ByteCounts=ReadLongs(d,279);}
        if(d.Entries.ContainsKey(320))d.ColorMap=ReadLongs(d,320).Select(v=>(ushort)v).ToArray();
        d.JpegTables=ReadRaw(d,347);
        // NoData is parsed with the invariant culture. An unparsable or empty string leaves NoData
        // untouched.
        var noData=ReadAscii(d,42113).Trim();if(noData.Length>0&&double.TryParse(noData,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var value))d.NoData=value;
        var metadata=ReadAscii(d,42112);d.GdalMetadata=metadata.Length>0?metadata:null;
        d.PixelScale=ReadDoubles(d,33550);d.Tiepoints=ReadDoubles(d,33922);d.ModelTransformation=ReadDoubles(d,34264);d.GeoKeys=ReadLongs(d,34735).Select(v=>(ushort)v).ToArray();d.GeoDoubles=ReadDoubles(d,34736);d.GeoAscii=ReadAscii(d,34737);
    }

    /// <summary>Index of a block within the image dir: tile (or strip) linear index, plus plane for planar separate.</summary>
    public static int BlockIndex(TiffDirectory d,int bx,int by,int plane=0)=>plane*d.BlocksAcross*d.BlocksDown+by*d.BlocksAcross+bx;

    /// <summary>Actual pixel size of a block (strips are clipped to the image height).</summary>
    public static (int w,int h)BlockSize(TiffDirectory d,int bx,int by)=>(d.IsTiled?d.BlockWidth:d.Width,d.IsTiled?d.BlockHeight:Math.Min(d.BlockHeight,d.Height-by*d.BlockHeight));

    /// <summary>Raw (still compressed) bytes of one block, straight from the file.</summary>
    public byte[]ReadRawBlock(TiffDirectory d,int index)
    {
        if(index<0||index>=d.Offsets.Length)throw new ArgumentOutOfRangeException(wa.aab.fU());
        // A missing byte count counts as 0 and yields an empty array, which DecodeBlock turns into
        // a zero-filled block.
        long n=index<d.ByteCounts.Length?d.ByteCounts[index]:0;
        return n>0?ReadBytes(d.Offsets[index],n):Array.Empty<byte>();
    }

    /// <summary>Decompress + un-predict one tile (or strip) to its packed native bytes (rows*samples*bits, no row padding).</summary>
    public byte[]DecodeBlock(TiffDirectory d,int bx,int by,int plane=0)
    {
        // With 4 blocks across and 3 down, block (1,2) in plane 1 gives 1*12+2*4+1 = 21.
        int index=BlockIndex(d,bx,by,plane);
        var raw=ReadRawBlock(d,index);
        var (w,h)=BlockSize(d,bx,by);
        // With planar layout 2, each block holds a single sample.
        int spp=d.Planar==2?1:d.SamplesPerPixel;
        if(w<0||h<0||spp<0||d.SamplesPerPixel<0||d.BitsPerSample<0)throw new InvalidDataException(wa.aab.fr());
        long samples=(long)w*spp;
        // Keeps the row's bit count within the largest array, so the rowBytes arithmetic cannot
        // overflow.
        if(d.BitsPerSample>0&&samples>((long)Array.MaxLength*8-7)/d.BitsPerSample)throw new InvalidDataException(wa.aab.fr());
        // Rows round up to whole bytes: width 10 with one 1-bit sample gives 2 bytes.
        long rowBytesLong=(samples*d.BitsPerSample+7)/8;
        if(rowBytesLong>0&&h>Array.MaxLength/rowBytesLong)throw new InvalidDataException(wa.aab.fr());
        int rowBytes=(int)rowBytesLong,size=rowBytes*h;
        if(raw.Length==0)return new byte[size];
        // JPEG output is returned directly and skips the padding, byte-swap and predictor steps
        // below.
        if(d.Compression==7)return TiffCodecs.DecodeJpeg(d.JpegTables,raw,w,h,d.SamplesPerPixel);
        var data=d.Compression switch
        {
            1     =>raw,
            5     =>TiffCodecs.LzwDecode(raw,size),
            8 or 32946=>TiffCodecs.Inflate(raw,size),
            32773 =>TiffCodecs.PackBitsDecode(raw,size),
            _     =>throw new NotSupportedException(d.Unsupported??wa.aab.fu())
        };
        // Short decoder output is zero-padded to size. Longer output, such as uncompressed raw
        // with slack, is kept as it is.
        if(data.Length<size)Array.Resize(ref data,size);
        // Multi-byte samples are swapped into machine order when the file order differs. Predictor
        // 3 is left out and gets its byte width passed to its own undo step.
        if(d.BitsPerSample>8&&d.Predictor!=3&&LittleEndian!=BitConverter.IsLittleEndian)
            TiffCodecs.ReverseChunks(data,d.BitsPerSample/8,size);
        if(d.Predictor==2)TiffCodecs.UndoHorizontalPredictor(data,w,h,spp,d.BitsPerSample,rowBytes);
        else if(d.Predictor==3)TiffCodecs.UndoFloatPredictor(data,w,h,spp,d.BitsPerSample/8,rowBytes);
        return data;
    }
    /// <summary>
    /// Float always uses machine byte order, while ReadSingle follows the file's byte order.
    /// </summary>
    public static float Float(ReadOnlySpan<byte>s)=>BitConverter.ToSingle(s);
    internal float ReadSingle(ReadOnlySpan<byte>s)=>ReadFloat(s);
    /// <summary>An overview: a reduced-resolution image, not a mask, with the main image's samples and a smaller width.</summary>
    private bool IsOverview(TiffDirectory d)=>d.IsReduced&&!d.IsMask&&d.SamplesPerPixel==Main.SamplesPerPixel&&d.Width<Main.Width&&d.Unsupported==null;
}

/// <summary>Tiny generic LRU of byte arrays, bounded by a byte budget.</summary>
public sealed class ByteLru<TKey>
{
    /// <summary>
    /// The map gives key lookup; _order keeps the most recently used entry first and the eviction
    /// candidate last.
    /// </summary>
    private readonly Dictionary<TKey,LinkedListNode<(TKey k,byte[]d)>>_map=new();
    private readonly LinkedList<(TKey k,byte[]d)>_order=new();
    private readonly object _lock=new();
    /// <summary>
    /// _bytes is the summed length of all stored arrays.
    /// </summary>
    private long _bytes,_budget;
    public ByteLru(long budgetBytes){_budget=budgetBytes;}
    /// <summary>
    /// Setting Budget takes no lock and evicts nothing; a new budget applies at the next Add.
    /// </summary>
    public long Budget{get=>_budget;set=>_budget=value;}
    public long Bytes{get{lock(_lock)return _bytes;}}
    /// <summary>
    /// A hit moves the node to the front so it is evicted last.
    /// </summary>
    public bool TryGet(TKey key,out byte[]value){lock(_lock){if(_map.TryGetValue(key,out var n)){_order.Remove(n);_order.AddFirst(n);value=n.Value.Item2;return true;}}value=Array.Empty<byte>();return false;}
    /// <summary>
    /// Replacing a key subtracts the old array's size first. Eviction runs from the back but never
    /// removes the node just added, so an oversized array stays alone. With budget 100 holding 60
    /// (older) and 30, adding 50 gives 140, and evicting the 60 leaves 80.
    /// </summary>
    public void Add(TKey key,byte[]value){lock(_lock){if(_map.TryGetValue(key,out var old)){_order.Remove(old);_bytes-=old.Value.Item2.Length;}var node=_order.AddFirst((key,value));_map[key]=node;_bytes+=value.Length;while(_bytes>Budget){var last=_order.Last;if(last==null||last==node)break;_order.RemoveLast();_map.Remove(last.Value.Item1);_bytes-=last.Value.Item2.Length;}}}
    public void Clear(){lock(_lock){_map.Clear();_order.Clear();_bytes=0;}}
}
