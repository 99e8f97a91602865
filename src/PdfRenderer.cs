/*
 * Renders one page of a PDF, or a rectangle of it, into PNG bytes of an exact pixel size. A
 * caller-held lease supplies the PDF stream, and the lease and the cancellation token are checked
 * again before and during every native step. While holding a one-at-a-time gate, the code copies
 * the bytes into a WinRT memory stream and loads them with Windows.Data.Pdf. It then checks the
 * page count and display geometry, and renders after a small probe measures how the renderer
 * scales its destination size. The PNG header is checked against rounding bounds and re-encoded to
 * the exact size when it differs, and each phase is recorded in the shared diagnostics.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.Storage;

namespace LanneVo.Windows
{
    public sealed class PdfRenderer
    {
        /// <summary>
        /// Bound on the lease length, 64 MiB; the request check and the snapshot copy both reject
        /// empty or longer streams.
        /// </summary>
        public const long MaximumPdfBytes = 64L*1024*1024;

        // One WinRT PDF operation is serialized by this class.
        readonly Func<PdfPage, IRandomAccessStream, PdfPageRenderOptions, IAsyncAction> render;
        /// <summary>
        /// CopyChunk sizes each copy and read step; the byte limits cap the encoded PNG and also
        /// width*height*4 of the returned raster, for previews and tiles respectively.
        /// </summary>
        const int CopyChunk = 64*1024; const int MaximumPreviewBytes=128*1024*1024; const int MaximumTileBytes=32*1024*1024;
        const int MaximumPdfPages=4096;
        /// <summary>
        /// A gate with one slot: RenderAsync holds it from the snapshot until the PNG is produced,
        /// so a second call on the same instance waits.
        /// </summary>
        readonly SemaphoreSlim serial = new SemaphoreSlim(1,1);

        static async Task<T> NativeValue<T>(IAsyncOperation<T> operation,Action validate)
        {
            Task<T> task=operation.AsTask();
            // DrainNative returns only after the task has finished, so this await just yields the
            // result or the native failure.
            try{ await DrainNative(operation,task,validate).ConfigureAwait(false); return await task.ConfigureAwait(false);}
            finally{if(task.IsCompleted)operation.Close();}
        }
        static async Task NativeAction(IAsyncAction operation,Action validate)
        {
            Task task=operation.AsTask();
            try{ await DrainNative(operation,task,validate).ConfigureAwait(false);}
            finally{if(task.IsCompleted)operation.Close();}
        }
        /// <summary>
        /// Polls validate every 25 ms while the native operation runs. The first exception is
        /// recorded and the operation is asked to cancel, but the loop still waits for it to
        /// finish. A validation failure takes precedence over the operation's own outcome, and on
        /// success validate runs once more.
        /// </summary>
        static async Task DrainNative(IAsyncInfo operation,Task task,Action validate)
        {
            Exception failure=null;
            while(!task.IsCompleted)
            {
                // validate runs only until its first failure; Cancel errors from an operation that
                // already finished are ignored.
                if(failure==null){try{validate();}
                    catch(Exception current){failure=current;LibraryRenderDiagnostics.Shared.Record(LibraryRenderPhase.PdfCancellation,LibraryRenderView.Unknown,0,current,0,0,0,0,PngFailureReason.None);try{operation.Cancel();}
                        catch(System.Runtime.InteropServices.COMException){}
                        catch(InvalidOperationException){}}}
                await Task.WhenAny(task,Task.Delay(25)).ConfigureAwait(false);
            }
            // When both the task and validation failed, the validation exception is surfaced
            // rather than the native abort error.
            try{await task.ConfigureAwait(false);}catch{if(failure!=null)throw failure;throw;}
            if(failure!=null)throw failure;
            // Catches a lease invalidated or a token cancelled between the last poll and
            // completion.
            validate();
        }
        /// <summary>
        /// The same delegate serves both the scale probe and the final render.
        /// </summary>
        public PdfRenderer():this((p,s,o)=>p.RenderToStreamAsync(s,o)) {}
        internal PdfRenderer(Func<PdfPage,IRandomAccessStream,PdfPageRenderOptions,IAsyncAction> render)
        { if(render==null) throw new ArgumentNullException("render"); this.render=render;}
        /// <summary>
        /// Preview of the whole display area; scale is chosen in RenderAsync, and an expected page
        /// count of 0 turns off the page-count match.
        /// </summary>
        public Task<byte[]> RenderPageAsync(IPdfRenderLease lease,int page,double displayWidth,double displayHeight,CancellationToken cancellation)
        { return RenderAsync(lease,page,displayWidth,displayHeight,0,0,displayWidth,displayHeight,0,false,0,cancellation);}
        /// <summary>
        /// This method is not async, so an invalid expected count throws to the caller directly
        /// instead of faulting the returned task.
        /// </summary>
        public Task<byte[]> RenderPageAsync(IPdfRenderLease lease,int page,int expectedPageCount,double displayWidth,double displayHeight,CancellationToken cancellation)
        {PageCount(expectedPageCount);return RenderAsync(lease,page,displayWidth,displayHeight,0,0,displayWidth,displayHeight,0,false,expectedPageCount,cancellation);}
        public Task<byte[]> RenderTileAsync(IPdfRenderLease lease,int page,double displayWidth,double displayHeight,double x,double y,double width,double height,double scale,CancellationToken cancellation)
        { return RenderAsync(lease,page,displayWidth,displayHeight,x,y,width,height,scale,true,0,cancellation);}
        public Task<byte[]> RenderTileAsync(IPdfRenderLease lease,int page,int expectedPageCount,double displayWidth,double displayHeight,double x,double y,double width,double height,double scale,CancellationToken cancellation)
        {PageCount(expectedPageCount);return RenderAsync(lease,page,displayWidth,displayHeight,x,y,width,height,scale,true,expectedPageCount,cancellation);}
        /// <summary>
        /// The token is checked on both sides of lease.Validate.
        /// </summary>
        static void Check(IPdfRenderLease lease,CancellationToken cancellation)
        { cancellation.ThrowIfCancellationRequested(); lease.Validate(); cancellation.ThrowIfCancellationRequested(); }
        static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
        static void PageCount(int count){if(count<1||count>MaximumPdfPages)throw new ArgumentException("Invalid expected PDF page count.");}
        /// <summary>
        /// Pipeline behind all four public overloads. phase tracks the current step so the catch
        /// block can record where a failure happened before rethrowing.
        /// </summary>
        async Task<byte[]> RenderAsync(IPdfRenderLease lease,int pageNumber,
            double displayWidth,double displayHeight,double x,double y,double width,double height,double scale,bool tile,int expectedPageCount,CancellationToken cancellation)
        {
            const int maximumImage = 2048;
            const int maximumPreviewSide = 4800;
            LibraryRenderPhase phase=LibraryRenderPhase.Requested;
            try
            {
                // A preview must fit a whole viewport. Tiles own disjoint rectangles
                // within a 2048-device-pixel frame.
                int outputLimit = tile ? MaximumTileBytes : MaximumPreviewBytes;
                ValidateDimensions(displayWidth,displayHeight);
                if(pageNumber<1||pageNumber>MaximumPdfPages||lease==null)throw new ArgumentException("Invalid PDF request.");
                if(tile)
                {
                    // The tile must lie inside the display area, have a positive size and a scale
                    // in (0, 256], and come to at most 2048 pixels per side.
                    if(!Finite(x)||!Finite(y)||!Finite(width)||!Finite(height)||!Finite(scale)||x<0||y<0||width<=0||height<=0||
                            scale<=0||scale>256||x>=displayWidth||y>=displayHeight||x+width>displayWidth||y+height>displayHeight||
                            width*scale>maximumImage+.01||height*scale>maximumImage+.01)
                        throw new ArgumentException("Invalid PDF tile.");
                }
                else scale=Math.Min(4,maximumPreviewSide/Math.Max(displayWidth,displayHeight));
                // For previews the scale is min(4, 4800 / larger side): a 600 x 800 display gives
                // min(4, 6) = 4, so the output is ceil(600*4) = 2400 by 3200. Pixels rejects any
                // side below 1 or above the cap.
                int outputWidth=Pixels(width,scale,tile?maximumImage:maximumPreviewSide),
                    outputHeight=Pixels(height,scale,tile?maximumImage:maximumPreviewSide);
                Check(lease,cancellation);
                if(lease.Length<=0||lease.Length>MaximumPdfBytes)throw new InvalidDataException("PDF exceeds its byte bound.");
                phase=LibraryRenderPhase.PdfWaiting;
                LibraryRenderDiagnostics.Shared.Record(phase,LibraryRenderView.Unknown,pageNumber,null,0,0,0,0,PngFailureReason.None);
                // The gate is acquired outside the try, so the finally releases only a gate that
                // was actually taken; cancelling the wait throws without releasing it.
                await serial.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    // Checked again because the lease or the token may have changed while waiting.
                    Check(lease,cancellation);
                    phase=LibraryRenderPhase.PdfSnapshot;
                    LibraryRenderDiagnostics.Shared.Record(phase,LibraryRenderView.Unknown,pageNumber,null,0,0,0,0,PngFailureReason.None);
                    // The native loader reads a copy owned by this call rather than the lease's
                    // stream; the copy is disposed after the render.
                    using(InMemoryRandomAccessStream source=await SnapshotAsync(lease,cancellation).ConfigureAwait(false))
                    {
                        source.Seek(0);
                        phase=LibraryRenderPhase.PdfLoad;
                        LibraryRenderDiagnostics.Shared.Record(phase,LibraryRenderView.Unknown,pageNumber,null,0,0,0,0,PngFailureReason.None);
                        Action nativeValidation=()=>Check(lease,cancellation);
                        var document=await NativeValue(PdfDocument.LoadFromStreamAsync(source),nativeValidation).ConfigureAwait(false);
                        phase=LibraryRenderPhase.PdfGeometry;
                        LibraryRenderDiagnostics.Shared.Record(phase,LibraryRenderView.Unknown,pageNumber,null,0,0,0,0,PngFailureReason.None);
                        // The page count must be between 1 and 4096, the page must exist, and a
                        // nonzero expected count must match exactly.
                        if(document.PageCount==0||document.PageCount>(uint)MaximumPdfPages||
                                pageNumber>document.PageCount||expectedPageCount!=0&&(int)document.PageCount!=expectedPageCount)
                            throw new InvalidDataException("Unknown PDF page.");
                        // Page numbers start at 1 here, but GetPage is zero-based.
                        using(PdfPage page=document.GetPage((uint)(pageNumber-1)))
                        {
                            Size native=page.Size;
                            ValidateDimensions(native.Width,native.Height);
                            // Display units must be a uniform scaling of the native page size,
                            // with the two ratios within 0.01 % of the larger. A 612 x 792 page
                            // shown as 306 x 396 gives 2 and 2; shown as 306 x 400, 792/400 = 1.98
                            // is rejected.
                            double scaleX=native.Width/displayWidth,scaleY=native.Height/displayHeight;
                            if(!Finite(scaleX)||!Finite(scaleY)||scaleX<=0||scaleY<=0||
                                Math.Abs(scaleX-scaleY)>Math.Max(scaleX,scaleY)*.0001)
                                throw new InvalidDataException("PDF dimensions do not match native metadata.");
                            var options=new PdfPageRenderOptions();
                            var white=new global::Windows.UI.Color();white.A=255;white.R=255;white.G=255;white.B=255;
                            options.BackgroundColor=white;
                            // These settings match the probe's, so the probe's measured scale
                            // applies to this render.
                            options.IsIgnoringHighContrast=true;options.BitmapEncoderId=BitmapEncoder.PngEncoderId;
                            // Maps the display-unit rectangle into native page units.
                            options.SourceRect=new Rect(x*scaleX,y*scaleY,width*scaleX,height*scaleY);
                            // probeWidth is how many pixels came back for a requested 100, so 100
                            // means the destination size is honoured as given.
                            int probeWidth=await MeasureRasterAsync(page,native,lease,cancellation).ConfigureAwait(false);
                            // Divides the wanted size by probeWidth/100. With probeWidth 150 and a
                            // 2400 x 3200 output, requestedWidth = 240000/150 = 1600 and
                            // requestedHeight = 320000/150 = 2133 after truncation.
                            int requestedWidth=(int)Math.Max(1,((long)outputWidth*100)/probeWidth);
                            int requestedHeight=(int)Math.Max(1,((long)outputHeight*100)/probeWidth);
                            options.DestinationWidth=(uint)requestedWidth;options.DestinationHeight=(uint)requestedHeight;
                            using(InMemoryRandomAccessStream output=new InMemoryRandomAccessStream())
                            {
                                // Besides lease and token, this stops the render once the output
                                // stream grows past the byte limit.
                                Action renderValidation=()=>{Check(lease,cancellation);if(output.Size>(ulong)outputLimit)throw new InvalidDataException("PDF image exceeds its byte bound.");};
                                phase=LibraryRenderPhase.PdfRender;
                                LibraryRenderDiagnostics.Shared.Record(phase,LibraryRenderView.Unknown,pageNumber,null,0,0,0,0,PngFailureReason.None);
                                await NativeAction(render(page,output,options),renderValidation).ConfigureAwait(false);
                                phase=LibraryRenderPhase.PdfReadPng;
                                LibraryRenderDiagnostics.Shared.Record(phase,LibraryRenderView.Unknown,pageNumber,null,0,0,0,0,PngFailureReason.None);
                                byte[] png=await ReadPngAsync(output,outputLimit,lease,cancellation).ConfigureAwait(false);
                                // WinRT destination sizing is not a local pixel-perfect contract. Re-encode
                                // into exactly the requested raster only after native size and byte bounds.
                                phase=LibraryRenderPhase.PdfVerifyPng;
                                // outputWidth and outputHeight are passed only for the diagnostic
                                // record.
                                uint actualWidth,actualHeight;PngDimensions(png,outputWidth,outputHeight,pageNumber,out actualWidth,out actualHeight);
                                int returnedMaximum=tile?maximumImage:maximumPreviewSide;
                                // The bounds absorb the truncation above. In the example, width
                                // must be 1600*150/100 = 2400 up to (240000+99)/100 = 2400, and
                                // height between 319950/100 = 3199 and 320049/100 = 3200, so a
                                // 2400 x 3199 PNG is accepted and then resized.
                                long lowerWidth=(long)requestedWidth*probeWidth/100,upperWidth=((long)requestedWidth*probeWidth+99)/100,
                                     lowerHeight=(long)requestedHeight*probeWidth/100,upperHeight=((long)requestedHeight*probeWidth+99)/100;
                                // Sizes in the record are clamped so the int casts stay in range.
                                if(actualWidth<lowerWidth||actualWidth>upperWidth||actualHeight<lowerHeight||actualHeight>upperHeight||
                                        actualWidth>returnedMaximum||actualHeight>returnedMaximum||
                                        (long)actualWidth*actualHeight*4>outputLimit)
                                    RejectPng(PngFailureReason.Dimensions,outputWidth,outputHeight,
                                        (int)Math.Min(actualWidth,100001u),(int)Math.Min(actualHeight,100001u),pageNumber);
                                // Only results that are off by rounding reach this point; they are
                                // re-encoded from the rendered stream to the exact size.
                                if(actualWidth!=outputWidth||actualHeight!=outputHeight)
                                {
                                    phase=LibraryRenderPhase.PdfReadPng;
                                    png=await NormalizePngAsync(output,outputWidth,outputHeight,outputLimit,lease,cancellation).ConfigureAwait(false);
                                }
                                phase=LibraryRenderPhase.PdfVerifyPng;
                                // Final header check on the bytes actually returned, whether or
                                // not they were normalized.
                                VerifyPngSize(png,outputWidth,outputHeight,pageNumber);
                                // A lease invalidated during verification still fails the call
                                // instead of returning pixels.
                                Check(lease,cancellation);
                                LibraryRenderDiagnostics.Shared.Record(LibraryRenderPhase.PdfComplete,LibraryRenderView.Unknown,pageNumber,null,0,0,0,0,PngFailureReason.None);
                                return png;
                            }
                        }
                    }
                }
                finally{serial.Release();}
            }
            catch(Exception failure){LibraryRenderDiagnostics.Shared.Record(phase,LibraryRenderView.Unknown,pageNumber,failure,0,0,0,0,PngFailureReason.None);throw;}
        }
        /// <summary>
        /// Renders a square of the page's shorter side to a requested 100 x 100 PNG and returns the
        /// width it measures. The result must be square and between 100 and 500. The caller scales
        /// its destination by 100/width to make up for a renderer that returns more pixels than
        /// requested.
        /// </summary>
        async Task<int> MeasureRasterAsync(PdfPage page,Size native,IPdfRenderLease lease,CancellationToken cancellation)
        {
            const int probeSide=100,maximumProbeBytes=1048576;
            double side=Math.Min(native.Width,native.Height);
            var options=new PdfPageRenderOptions();
            var white=new global::Windows.UI.Color();white.A=255;white.R=255;white.G=255;white.B=255;
            options.BackgroundColor=white;
            options.IsIgnoringHighContrast=true;options.BitmapEncoderId=BitmapEncoder.PngEncoderId;
            // With a square source and destination, any scaling shows equally in width and height,
            // which the check below requires.
            options.SourceRect=new Rect(0,0,side,side);
            options.DestinationWidth=(uint)probeSide;options.DestinationHeight=(uint)probeSide;
            using(InMemoryRandomAccessStream probe=new InMemoryRandomAccessStream())
            {
                Action probeValidation=()=>{Check(lease,cancellation);if(probe.Size>(ulong)maximumProbeBytes)throw new InvalidDataException("PDF scale probe exceeds its bound.");};
                await NativeAction(render(page,probe,options),probeValidation).ConfigureAwait(false);
                byte[] bytes=await ReadPngAsync(probe,maximumProbeBytes,lease,cancellation).ConfigureAwait(false);
                uint width,height;PngDimensions(bytes,probeSide,probeSide,0,out width,out height);
                if(width!=height||width<probeSide||width>500)throw new InvalidDataException("Unsupported PDF raster scale.");
                return (int)width;
            }
        }

        static void ValidateDimensions(double width,double height)
        {
            // Applies to caller display sizes and to native page sizes alike.
            if(!Finite(width)||!Finite(height)||width<=0||height<=0||width>1000000||height>1000000)throw new ArgumentException("Invalid PDF dimensions.");
        }
        /// <summary>
        /// Rounds up so a partial pixel is still covered: extent 600.2 at scale 4 gives
        /// ceil(2400.8) = 2401.
        /// </summary>
        static int Pixels(double extent,double scale,int maximum)
        {double raw=Math.Ceiling(extent*scale);if(!Finite(raw)||raw<1||raw>maximum)throw new ArgumentException("PDF output dimensions exceed their bound.");return (int)raw;}
        static uint BigEndian(byte[] bytes,int offset)
        {return ((uint)bytes[offset]<<24)|((uint)bytes[offset+1]<<16)|((uint)bytes[offset+2]<<8)|bytes[offset+3];}
        /// <summary>
        /// Checks the eight-byte PNG signature and that the first chunk has length 13 and the
        /// expected header type. It then reads width and height as big-endian values at offsets 16
        /// and 20, the first 24 bytes. The width, height and page arguments only feed the
        /// diagnostic record.
        /// </summary>
        static void PngDimensions(byte[] bytes,int width,int height,int page,out uint actualWidth,out uint actualHeight)
        {
            byte[] signature= {137,80,78,71,13,10,26,10};
            if(bytes.Length<24)RejectPng(PngFailureReason.TooShort,width,height,0,0,page);
            for(int index=0;index<signature.Length;index++)if(bytes[index]!=signature[index])RejectPng(PngFailureReason.Signature,width,height,0,0,page);
            if(BigEndian(bytes,8)!=13||BigEndian(bytes,12)!=1229472850)RejectPng(PngFailureReason.Header,width,height,0,0,page);
            actualWidth=BigEndian(bytes,16);actualHeight=BigEndian(bytes,20);
        }
        static void VerifyPngSize(byte[] bytes,int width,int height,int page)
        {
            uint actualWidth,actualHeight;PngDimensions(bytes,width,height,page,out actualWidth,out actualHeight);
            if(actualWidth!=width||actualHeight!=height)RejectPng(PngFailureReason.Dimensions,width,height,
                (int)Math.Min(actualWidth,100001u),(int)Math.Min(actualHeight,100001u),page);
        }
        /// <summary>
        /// Records the expected and actual sizes under the verify phase, then throws that same
        /// exception.
        /// </summary>
        static void RejectPng(PngFailureReason reason,int w,int h,int actualW,int actualH,int page)
        {InvalidDataException failure=new InvalidDataException("PDF PNG validation failed.");LibraryRenderDiagnostics.Shared.Record(LibraryRenderPhase.PdfVerifyPng,LibraryRenderView.Unknown,page,failure,w,h,actualW,actualH,reason);throw failure;}
        /// <summary>
        /// Decodes the rendered PNG and transcodes it with a Fant-filtered scale to exactly width x
        /// height. The result is read back under the same byte limit.
        /// </summary>
        static async Task<byte[]> NormalizePngAsync(InMemoryRandomAccessStream source,int width,int height,int limit,IPdfRenderLease lease,CancellationToken cancellation)
        {
            source.Seek(0);
            using(InMemoryRandomAccessStream output=new InMemoryRandomAccessStream())
            {
                // The input and the growing output are both held to the limit while each native
                // step runs.
                Action resizeValidation=()=>{Check(lease,cancellation);if(source.Size>(ulong)limit||output.Size>(ulong)limit)throw new InvalidDataException("PDF normalization exceeds its bound.");};
                BitmapDecoder decoder=await NativeValue(BitmapDecoder.CreateAsync(source),resizeValidation).ConfigureAwait(false);
                // The decoded raster must fit 4800 per side and 4 bytes per pixel within the limit
                // before it is transcoded.
                if(decoder.PixelWidth<1||decoder.PixelHeight<1||decoder.PixelWidth>4800||decoder.PixelHeight>4800||
                        (long)decoder.PixelWidth*decoder.PixelHeight*4>limit)throw new InvalidDataException("PDF decode exceeds its pixel bound.");
                var encoder=await NativeValue(BitmapEncoder.CreateForTranscodingAsync(output,decoder),resizeValidation).ConfigureAwait(false);
                encoder.BitmapTransform.ScaledWidth=(uint)width;encoder.BitmapTransform.ScaledHeight=(uint)height;
                encoder.BitmapTransform.InterpolationMode=BitmapInterpolationMode.Fant;
                await NativeAction(encoder.FlushAsync(),resizeValidation).ConfigureAwait(false);
                return await ReadPngAsync(output,limit,lease,cancellation).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Copies the lease's verified stream into a new memory stream, whose ownership passes to
        /// the caller; on any failure the partial copy is disposed.
        /// </summary>
        static async Task<InMemoryRandomAccessStream> SnapshotAsync(IPdfRenderLease lease,CancellationToken cancellation)
        {
            Check(lease,cancellation);
            var stream=lease.VerifiedStream;long length=lease.Length;
            // The stream must be readable and seekable, and exactly as long as the lease claims.
            if(stream==null||!stream.CanRead||!stream.CanSeek||length<=0||length>MaximumPdfBytes||stream.Length!=length)throw new InvalidDataException("Invalid verified PDF stream.");
            // The writer is detached before it is disposed, so the returned output stays open.
            stream.Position=0;var output=new InMemoryRandomAccessStream();
            // The lease and token are checked before and after each read. A short read is copied
            // into an array of exact size, because WriteBytes writes the whole array. StoreAsync
            // must commit exactly the bytes read, and a read of zero before the length is reached
            // counts as truncation.
            try{using(var writer=new DataWriter(output)){try{byte[] chunk=new byte[CopyChunk];long copied=0;while(copied<length){Check(lease,cancellation);int read=stream.Read(chunk,0,(int)Math.Min(chunk.Length,length-copied));if(read<=0)throw new InvalidDataException("PDF stream is truncated.");Check(lease,cancellation);byte[] exact=chunk;if(read!=chunk.Length){exact=new byte[read];Buffer.BlockCopy(chunk,0,exact,0,read);}writer.WriteBytes(exact);Action storeValidation=()=>Check(lease,cancellation);uint stored=await NativeValue(writer.StoreAsync(),storeValidation).ConfigureAwait(false);if(stored!=read||writer.UnstoredBufferLength!=0)throw new InvalidDataException("PDF snapshot is incomplete.");copied+=read;}
                // After the copy, the source must be at its end and every length must still equal
                // the original, so a stream that changed during copying is refused.
                if(stream.ReadByte()!=-1||stream.Length!=length||lease.Length!=length||(long)output.Size!=length)throw new InvalidDataException("PDF stream changed.");Check(lease,cancellation);}
                finally{writer.DetachStream();}}return output;}
            catch{output.Dispose();throw;}
        }
        /// <summary>
        /// Reads a whole memory stream into an array in chunks of at most 64 KiB. Empty streams and
        /// streams over maximum are refused, and each load must return between 1 and the count
        /// requested.
        /// </summary>
        static async Task<byte[]> ReadPngAsync(InMemoryRandomAccessStream output,int maximum,IPdfRenderLease lease,CancellationToken cancellation)
        {
            ulong total=output.Size;if(total==0||total>(ulong)maximum)throw new InvalidDataException("PDF image exceeds its byte bound.");
            using(var reader=new DataReader(output.GetInputStreamAt(0)))using(MemoryStream pngStream=new MemoryStream((int)total)){
                while((ulong)pngStream.Length<total){Check(lease,cancellation);uint want=(uint)Math.Min((ulong)CopyChunk,total-(ulong)pngStream.Length);Action loadValidation=()=>Check(lease,cancellation);uint loaded=await NativeValue(reader.LoadAsync(want),loadValidation).ConfigureAwait(false);if(loaded==0||loaded>want)throw new InvalidDataException("PDF image is truncated.");byte[] part=new byte[loaded];reader.ReadBytes(part);pngStream.Write(part,0,part.Length);}
                // A size change during reading means the stream was written while being read.
                if(output.Size!=total)throw new InvalidDataException("PDF image changed.");Check(lease,cancellation);return pngStream.ToArray();}
        }
    }
}
