/*
 * Decides whether a file, a FileData or a byte buffer holds video by comparing fixed bytes at its
 * start with per-format signatures, checks file extensions against a list, and renders one frame
 * of a video as a thumbnail. Each format has three overloads. The path and FileData overloads read
 * HEADER_SIZE bytes through FileUtils.GetHeader, return false if that read throws, and pass the
 * bytes to the byte-array overload. The byte-array overload throws ArgumentException when the
 * buffer is shorter than its own minimum, and otherwise returns false at the first byte that
 * differs. GetBitmapImage opens the media, waits for its duration, seeks to the middle and draws
 * that frame into a bitmap sized by GetRenderTargetBitmap.
 */
using Branevan.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Branevan.Utils
{
	public class VideoUtils
	{
		/// <summary>
		/// Number of bytes every path and FileData overload reads, and the minimum that
		/// IsVideo(byte[]) and IsMp4 demand. No per-format check needs more than 16 bytes, so a
		/// full read of 24 bytes meets every check.
		/// </summary>
		const int HEADER_SIZE = 24;

		public static bool IsVideo(byte[] data)
		{
			// This check sits outside the try, so a short buffer reaches the caller as an
			// ArgumentException instead of being turned into false.
			if (data.Length < HEADER_SIZE)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_SIZE + 
				    ", " + 
				    data.Length + 
				    " provided");
			}
			
			// Any exception thrown by a format check inside this block is discarded, and the
			// method then returns false.
			try
			{
				// The first match wins. IsWebM runs before IsMKV and compares the same first four
				// bytes, so an MKV buffer returns here at IsWebM. IsMp4 runs before IsM4V and
				// compares the same bytes 4-7, so it accepts every buffer that IsM4V would.
				if (VideoUtils.IsMp4(data))
					return true;
				
				if (VideoUtils.IsAvi(data))
					return true;
				
				if (VideoUtils.IsMpeg1(data))
					return true;
				
				if (VideoUtils.IsDVD(data))
					return true;
				
				if (VideoUtils.IsWebM(data))
					return true;
				
				if (VideoUtils.IsMKV(data))
					return true;
				
				if (VideoUtils.IsMov(data))
					return true;
				
				if (VideoUtils.IsWmv(data))
					return true;
				
				if (VideoUtils.IsRM(data))
					return true;
				
				if (VideoUtils.IsMpeg2(data))
					return true;
				
				if (VideoUtils.IsM4V(data))
					return true;
			}
			catch
			{}
			
			return false;
		}
		
		/// <summary>
		/// A failed read yields false. If GetHeader returns fewer than HEADER_SIZE bytes, the
		/// ArgumentException from IsVideo(byte[]) is raised outside this try and reaches the
		/// caller.
		/// </summary>
		public static bool IsVideo(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsVideo(data);
		}
		
		public static bool IsVideo(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsVideo(headerData);
		}
		
		/// <summary>
		/// The wrappers for each format follow the same pattern as IsVideo(string): a read that
		/// throws gives false, while a short returned buffer lets the byte overload's
		/// ArgumentException through.
		/// </summary>
		public static bool IsAvi(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsAvi(data);
		}
		
		public static bool IsAvi(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsAvi(headerData);
		}
		
		/// <summary>
		/// Needs 16 bytes. Compares bytes 0-3 and 8-15 with fixed values.
		/// </summary>
		public static bool IsAvi(byte[] header)
		{
			const int HEADER_LENGTH = 16;
			
			if (header.Length < HEADER_LENGTH)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_LENGTH + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
			
			if (header[0] != 0x52)
				return false;
			
			if (header[1] != 0x49)
				return false;
			
			if (header[2] != 0x46)
				return false;
			
			if (header[3] != 0x46)
				return false;
			
			// Bytes 4-7 are never compared, so any values there pass.
			if (header[8] != 0x41)
				return false;
			
			if (header[9] != 0x56)
				return false;
			
			if (header[10] != 0x49)
				return false;
			
			if (header[11] != 0x20)
				return false;
			
			if (header[12] != 0x4C)
				return false;
			
			if (header[13] != 0x49)
				return false;
			
			if (header[14] != 0x53)
				return false;
			
			if (header[15] != 0x54)
				return false;
			
			 return true;
		}
		
		public static bool IsMpeg1(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMpeg1(data);
		}
		
		public static bool IsMpeg1(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMpeg1(headerData);
		}
		
		/// <summary>
		/// Needs 4 bytes. Bytes 0-2 must match exactly, but byte 3 is compared only in its upper
		/// four bits.
		/// </summary>
		public static bool IsMpeg1(byte[] header)
		{
			const int HEADER_LENGTH = 4;
			
			if (header.Length < HEADER_LENGTH)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_LENGTH + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
						
			if (header[0] != 0x00)
				return false;
			
			if (header[1] != 0x00)
				return false;
			
			if (header[2] != 0x01)
				return false;
			
			// Shifting right by 4 keeps only the upper four bits, so any byte from 0xB0 to 0xBF
			// passes. For example, 0xB3 >> 4 = 0x0B. The byte IsDVD requires, 0xBA, also gives
			// 0x0B, so IsMpeg1 accepts every buffer that IsDVD accepts, and it runs first inside
			// IsVideo.
			if ((header[3] >> 4) != 0x0B)
				return false;
			
			return true;
		}

		public static bool IsDVD(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsDVD(data);
		}
		
		public static bool IsDVD(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsDVD(headerData);
		}
		
		/// <summary>
		/// Needs 4 bytes, and all four must match exactly.
		/// </summary>
		public static bool IsDVD(byte[] header)
		{
			const int HEADER_LENGTH = 4;
			
			if (header.Length < HEADER_LENGTH)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_LENGTH + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
						
			if (header[0] != 0x00)
				return false;
			
			if (header[1] != 0x00)
				return false;
			
			if (header[2] != 0x01)
				return false;
			
			if (header[3] != 0xBA)
				return false;
			
			return true;
		}
		
		public static bool IsWebM(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsWebM(data);
		}
		
		public static bool IsWebM(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsWebM(headerData);
		}
		
		/// <summary>
		/// Needs 4 bytes. These are the same four values that IsMKV requires at its start.
		/// </summary>
		public static bool IsWebM(byte[] header)
		{
			const int HEADER_LENGTH = 4;
			
			if (header.Length < HEADER_LENGTH)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_LENGTH + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
						
			if (header[0] != 0x1A)
				return false;
			
			if (header[1] != 0x45)
				return false;
			
			if (header[2] != 0xDF)
				return false;
			
			if (header[3] != 0xA3)
				return false;
			
			return true;
		}
		
		public static bool IsMKV(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMKV(data);
		}
		
		public static bool IsMKV(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMKV(headerData);
		}
		
		/// <summary>
		/// Needs 16 bytes, and all 16 must match exactly. A buffer of 4 to 15 bytes throws here
		/// even when IsWebM accepts it.
		/// </summary>
		public static bool IsMKV(byte[] header)
		{
			const int HEADER_LENGTH = 16;
			
			if (header.Length < HEADER_LENGTH)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_LENGTH + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
						
			if (header[0] != 0x1A)
				return false;
			
			if (header[1] != 0x45)
				return false;
			
			if (header[2] != 0xDF)
				return false;
			
			if (header[3] != 0xA3)
				return false;
			
			if (header[4] != 0x93)
				return false;
			
			if (header[5] != 0x42)
				return false;
			
			if (header[6] != 0x82)
				return false;
			
			if (header[7] != 0x88)
				return false;
			
			if (header[8] != 0x6D)
				return false;
			
			if (header[9] != 0x61)
				return false;
			
			if (header[10] != 0x74)
				return false;
			
			if (header[11] != 0x72)
				return false;
			
			if (header[12] != 0x6F)
				return false;
			
			if (header[13] != 0x73)
				return false;
			
			if (header[14] != 0x6B)
				return false;
			
			if (header[15] != 0x61)
				return false;
			
			return true;
		}
		
		public static bool IsMov(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMov(data);
		}
		
		public static bool IsMov(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMov(headerData);
		}
		
		/// <summary>
		/// Needs 8 bytes, but only bytes 4-7 are compared, so bytes 0-3 may hold anything.
		/// </summary>
		public static bool IsMov(byte[] header)
		{
			const int HEADER_LENGTH = 8;
			
			if (header.Length < HEADER_LENGTH)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_LENGTH + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
						
			if (header[4] != 0x6D)
				return false;
			
			if (header[5] != 0x6F)
				return false;
			
			if (header[6] != 0x6F)
				return false;
			
			if (header[7] != 0x76)
				return false;
			
			return true;
		}
		
		public static bool IsWmv(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsWmv(data);
		}
		
		public static bool IsWmv(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsWmv(headerData);
		}
		
		/// <summary>
		/// Needs 16 bytes, and all 16 must match exactly.
		/// </summary>
		public static bool IsWmv(byte[] header)
		{
			const int HEADER_LENGTH = 16;
			
			if (header.Length < HEADER_LENGTH)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_LENGTH + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
						
			if (header[0] != 0x30)
				return false;
			
			if (header[1] != 0x26)
				return false;
			
			if (header[2] != 0xB2)
				return false;
			
			if (header[3] != 0x75)
				return false;
			
			if (header[4] != 0x8E)
				return false;
			
			if (header[5] != 0x66)
				return false;
			
			if (header[6] != 0xCF)
				return false;
			
			if (header[7] != 0x11)
				return false;
			
			if (header[8] != 0xA6)
				return false;
			
			if (header[9] != 0xD9)
				return false;
			
			if (header[10] != 0x00)
				return false;
			
			if (header[11] != 0xAA)
				return false;
			
			if (header[12] != 0x00)
				return false;
			
			if (header[13] != 0x62)
				return false;
			
			if (header[14] != 0xCE)
				return false;
			
			if (header[15] != 0x6C)
				return false;
			
			return true;
		}
		
		public static bool IsRM(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsRM(data);
		}
		
		public static bool IsRM(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsRM(headerData);
		}
		
		/// <summary>
		/// Tries each 4-byte signature in the table. ret is set back to true for each entry,
		/// cleared at the first byte that differs, and the outer loop stops at the first full
		/// match. Example: a header starting 2E 52 4D 46 fails the first entry at index 2 (0x4D
		/// against 0x45), then matches the second entry, giving true. The 4-byte length guard keeps
		/// header[i] in range because each signature is 4 bytes long.
		/// </summary>
		public static bool IsRM(byte[] header)
		{
			const int HEADER_LENGTH = 4;
			
			if (header.Length < HEADER_LENGTH)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_LENGTH + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
			
			bool ret = false;
			
			// The table is built again on every call. Its description keys are never read; only
			// the byte values are compared.
			Dictionary<string,byte[]> discrecriptionToBytes = new Dictionary<string,byte[]>();
			
			discrecriptionToBytes.Add("RealPlayer video",new byte[] {0x2E, 0x52, 0x45, 0x43});
			discrecriptionToBytes.Add("RealMedia streaming file",new byte[] {0x2E, 0x52, 0x4D, 0x46});
			
			foreach (KeyValuePair<string,byte[]> pair in discrecriptionToBytes)
			{
				ret = true;
				
				for (int i = 0; i < pair.Value.Length; i++)
				{
					if (header[i] != pair.Value[i])
					{
						ret = false;
						break;
					}
				}
				
				if (ret)
					break;
			}
		  
			return ret;
		}
		
		public static bool IsMpeg2(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMpeg2(data);
		}
		
		public static bool IsMpeg2(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMpeg2(headerData);
		}
		
		/// <summary>
		/// Delegates to IsMpeg1, so it accepts exactly the same buffers. Inside IsVideo it runs
		/// only after IsMpeg1 has already returned false, so it can never add a match there.
		/// </summary>
		public static bool IsMpeg2(byte[] header)
		{
			return VideoUtils.IsMpeg1(header);
		}
		
		public static bool IsMp4(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMp4(data);
		}
		
		public static bool IsMp4(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsMp4(headerData);
		}
		
		/// <summary>
		/// Requires HEADER_SIZE (24) bytes, yet compares only bytes 4-7. A 12-byte buffer therefore
		/// throws here, even though IsM4V accepts a buffer of that length.
		/// </summary>
		public static bool IsMp4(byte[] header)
		{
			 if (header.Length < HEADER_SIZE)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    HEADER_SIZE + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
						
			if (header[4] != 0x66)
				return false;
			
			if (header[5] != 0x74)
				return false;
			
			if (header[6] != 0x79)
				return false;
			
			if (header[7] != 0x70)
				return false;
			
			return true;
		}
		
		public static bool IsM4V(string path)
		{
			byte[] data;
			
			try
			{
				data = FileUtils.GetHeader(path, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsM4V(data);
		}
		
		public static bool IsM4V(FileData data)
		{
			byte[] headerData;
			
			try
			{
				headerData = FileUtils.GetHeader(data, HEADER_SIZE);
			}
			catch
			{
				return false;
			}
			
			return VideoUtils.IsM4V(headerData);
		}
		
		/// <summary>
		/// Needs 12 bytes, and all 12 must match exactly. Bytes 4-7 are the same values IsMp4
		/// compares.
		/// </summary>
		public static bool IsM4V(byte[] header)
		{
			 const int NEEDED_SIZE = 12;
			 
			 if (header.Length < NEEDED_SIZE)
			{
				throw new ArgumentException(
				    "Header must be at least size of " + 
				    NEEDED_SIZE + 
				    ", " + 
				    header.Length + 
				    " provided");
			}
						
			if (header[0] != 0x00)
				return false;
			
			if (header[1] != 0x00)
				return false;
			
			if (header[2] != 0x00)
				return false;
			
			if (header[3] != 0x18)
				return false;
			
			if (header[4] != 0x66)
				return false;
			
			if (header[5] != 0x74)
				return false;
			
			if (header[6] != 0x79)
				return false;
			
			if (header[7] != 0x70)
				return false;
			
			if (header[8] != 0x6D)
				return false;
			
			if (header[9] != 0x70)
				return false;
			
			if (header[10] != 0x34)
				return false;
			
			if (header[11] != 0x32)
				return false;
			
			return true;
		}

		/// <summary>
		/// The extension must include its leading dot. The match ignores case, so ".mp4" and ".Mp4"
		/// both return true, and a null ext throws NullReferenceException. Some listed extensions,
		/// such as .FLV and .3GP, have no byte-signature check in this class.
		/// </summary>
		public static bool IsVideoExtension(string ext)
		{
			switch (ext.ToUpperInvariant())
			{
				case ".AVI": 
					return true;
				case ".3GP":
					return true;
				case ".3G2":
					return true;
				case ".ASF":
					return true;
				case ".ASX":
					return true;
				case ".FLV":
					return true;
				case ".M4V":
					return true;
				case ".MOV":
					return true;
				case ".MP4":
					return true;
				case ".MPG":
					return true;
				case ".RM":
					return true;
				case ".WMV":
					return true;
				case ".VOB":
					return true;
				case ".DIVX":
					return true;
				case ".MKV":
					return true;
				case ".MPEG":
					return true;
				case ".WEBM":
					return true;
				case ".H264":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Returns a frozen frame from the middle of the video. The muted player has scrubbing
		/// enabled so that a seek while paused updates the displayed frame. The call blocks its
		/// thread for one to ten seconds while it waits for the media to open.
		/// </summary>
		public static BitmapFrame GetBitmapImage(Uri source, int width = 150, int height = 150)
		{			
			MediaPlayer mplayer = new MediaPlayer { Volume = 0, ScrubbingEnabled = true };
			
			mplayer.Open(source);
			
			mplayer.Pause();
			
			bool MediaOpened = false;
		
			int count = 0;
			
			// Polls once a second, at most 10 times. Reading NaturalDuration.TimeSpan throws while
			// the duration is still unknown, so the catch simply waits for the next pass. Once the
			// read succeeds, the player seeks to half the length; for example, 60000 ms gives a
			// position of 30000 ms.
			while(count < 10 && !(MediaOpened))
			{
				System.Threading.Thread.Sleep(1000);

				try
				{			
					double TotalVideoLength = mplayer.NaturalDuration.TimeSpan.TotalMilliseconds;
					
					mplayer.Position = TimeSpan.FromMilliseconds(TotalVideoLength/2);
					
					MediaOpened = true;
				}
				catch (Exception)
				{}
				finally
				{
					// The counter advances on success and on failure alike, which bounds the loop
					// at 10 passes.
					count++;
				}
			}
			
			// The player is closed before throwing so that it is not left open.
			if (!MediaOpened)
			{
				mplayer.Close();
				throw new Exception("Video could not be opened");
			}
			
			// These dimensions are 0 when the media has no video track, and GetRenderTargetBitmap
			// then returns a blank bitmap of the requested size.
			int art_width = mplayer.NaturalVideoWidth;
			
			int art_height = mplayer.NaturalVideoHeight;
			
			RenderTargetBitmap bmp = GetRenderTargetBitmap(art_width, art_height, width, height);
		
			DrawingVisual dv = new DrawingVisual();
			
			using (DrawingContext dc = dv.RenderOpen())
			{
				// The video is stretched to fill the whole bitmap. Because the bitmap already has
				// the video's aspect ratio, the picture is not distorted.
				dc.DrawVideo(mplayer, new System.Windows.Rect(0, 0, bmp.Width, bmp.Height));
			}
			
			bmp.Render(dv);
			
			// The frozen copy stays valid after the player is closed on the next line and can be
			// used from other threads.
			BitmapFrame frame = BitmapFrame.Create(bmp).GetCurrentValueAsFrozen() as BitmapFrame;
			mplayer.Close();
			
			return frame;
		}
		
		/// <summary>
		/// Keeps one side of the requested box and scales the other side so that the video's aspect
		/// ratio is preserved, at 96 DPI with Pbgra32 pixels. The scaled side may come out larger
		/// than requested.
		/// </summary>
		private static RenderTargetBitmap GetRenderTargetBitmap(int video_w, int video_h, int width, int height)
		{
			//No video track: a blank picture of the size asked
			if (video_w == 0 || video_h == 0)
				return new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);

			//Tells us whether or not we are landscape or portrait
			if(width >= height)
			{
				// Example: a 150x150 request for a 1920x1080 video gives ratio = 150/1080 ≈ 0.1389
				// and width (int)(1920 × 0.1389) = 266, so the bitmap is 266x150.
				double ratio = (double)(height)/(double)(video_h);

				return new RenderTargetBitmap(
					(int)(video_w * ratio),
					height,
					96,
					96,
					PixelFormats.Pbgra32);
			}
			else
			{
				// Example: a 100x200 request for a 1920x1080 video gives ratio = 100/1920 ≈ 0.0521
				// and height (int)(1080 × 0.0521) = 56, so the bitmap is 100x56.
				double ratio = (double)(width)/(double)(video_w);
				
				return new RenderTargetBitmap(
					width,
					(int)(video_h * ratio),
					96,
					96,
					PixelFormats.Pbgra32);
			}
		}
	}
}
