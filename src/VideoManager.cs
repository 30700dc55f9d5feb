/*
 * Captures local camera frames, draws privacy blinds, an away overlay and the local time onto a
 * copy, shows it through LocalFrameReceived and sends some of these frames over a
 * MediaSpaceConnection. Sending is held back by a one-outstanding-frame acknowledgement scheme, a
 * rate limit and an optional tweening cycle that keeps either the most changed frame or a running
 * average between sends. Objects arriving from the connection are either VideoACKPacket, which
 * allows the next send, or VideoPacket, which is decoded, acknowledged and raised through
 * RemoteFrameReceived. StartVideo must run before frames arrive, and StartTransmitting before any
 * frame is sent.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using EasyImages;
namespace MEdiaSpaceCore
{
	public class VideoManager
	{
		
		#region Private member variables
		/// <summary>
		/// The server publishes under "DefaultCamera" and the client reads that name; with
		/// SpawnServer false, the client depends on this server being started.
		/// </summary>
		private CameraServer camserver = null;
		private CameraClient camera = null;
		private MediaSpaceConnection conn = null;

		private Protocol protocol = Protocol.Jpeg;
		/// <summary>
		/// JPEG quality passed to VideoPacket; the constructor replaces the default.
		/// </summary>
		private int compression = 50;

		private bool running = false;
		private bool transmitting = false;

		private float transmitrate = 2.0f;
		/// <summary>
		/// Ticks of the last send; 0 after StopTransmitting, which makes the first elapsed time
		/// huge so the first frame goes out.
		/// </summary>
		private long lasttransmitted = 0;
		/// <summary>
		/// Ticks of the last remote frame; while 0, an incoming ACK is answered with an ACK.
		/// </summary>
		private long lastreceived = 0;
		/// <summary>
		/// False from each send until the peer's VideoACKPacket arrives.
		/// </summary>
		private bool ackreceived = false;

		/// <summary>
		/// Percentage of each 25-pixel band that is covered; 40 gives 25*40/100 = 10 pixels.
		/// </summary>
		private int privacyblinds = 0;

		private Image awayoverlay = null;

		private bool away = false;
		private bool awayimagesent = false;

		private bool tweening = false;
		/// <summary>
		/// Position in the OfficeTweeningFrames cycle; frames are sent only at 0.
		/// </summary>
		private int tweencount = 0;

		private int diffthresh = 64;

		/// <summary>
		/// The previous frame is disposed after LocalFrameReceived returns, so handlers must copy
		/// any bitmap they keep.
		/// </summary>
		private Bitmap showframe = null;
		private Bitmap prevframe = null;
		private Bitmap mostchanged = null;
		private Bitmap transmittedimage = null;

		/// <summary>
		/// Largest pixel difference since the last send, used by tweening mode 1.
		/// </summary>
		private float maxdiff = float.MinValue;
		#endregion Private member variables

		#region Event handlers
		public event FrameReceivedHandler LocalFrameReceived;
		public event FrameReceivedHandler FrameTransmitted;
		public event FrameReceivedHandler RemoteFrameReceived;
		#endregion Event handlers
		
		#region Public interface

		class FrameDifference
		{
			public Bitmap Image = null;
			public float Difference = float.MinValue;
		}

		public VideoManager(MediaSpaceConnection conn, Size framesize, float framerate, int compression)
		{
			// For use with video packets
			this.conn = conn;
			this.conn.VideoPacketReceived += new ObjectReceivedHandler(conn_ObjectReceived);
			this.compression = compression;

			// Configure the camera server
			camserver = new CameraServer();
			camserver.CameraName = "DefaultCamera";
			camserver.FrameSize = framesize;
			camserver.MaxFrameRate = framerate;
			// The transmit rate starts equal to the capture rate.
			transmitrate = camserver.MaxFrameRate;

			// Configure the camera client
			camera = new CameraClient("DefaultCamera");
			camera.SpawnServer = false;
			camera.ReceivedFrame += new CameraClient.ReceivedFrameEventHandler(camera_ReceivedFrame);
			camera.FramesPerSecond = 30; // Get 30FPS from the camera
		}

		public int PrivacyBlinds
		{
			get { return privacyblinds; }
			set { privacyblinds = value; }
		}

		public Image AwayOverlay
		{
			get { return awayoverlay; }
			set { awayoverlay = value; }
		}

		public bool IsAway
		{
			set 
			{ 
				if (away == value) return;

				away = value;
				// Leaving away mode lets the next away period send its overlay frame again.
				if (away == false) awayimagesent = false;
			}
			get { return away; }
		}
		
		public void StartVideo()
		{
			running = true;

			camserver.Start();
			camera.Start();
		}

		public void StopVideo()
		{
			running = false;

			camera.Stop();
			camserver.Stop();
		}

		public void StartTransmitting()
		{
			transmitting = true;
		
			// The peer gets an ACK so it may start sending, and this side counts itself
			// acknowledged so its first frame is not held back.
			conn.AcknowledgeVideoFrameReceived();
			ackreceived = true;
		}

		public void StopTransmitting()
		{
			transmitting = false;
			ackreceived = false;
			lasttransmitted = 0;
			lastreceived = 0;
		}

		public void SetTransmitRate(float newrate)
		{
			SetTransmitRate(newrate, false);
		}

		public void SetTransmitRate(float newrate, bool tweeningenabled)
		{
			tweening = tweeningenabled;
  
    			// Only one frame in OfficeTweeningFrames is sent, so the rate is multiplied by
    			// that count: rate 2 with 4 frames becomes 8 before clamping.
    			if (conn.IsOffice && tweening)
  			{
				newrate *= conn.OfficeTweeningFrames;
			} // end if
  
			// Clamped against the capture rate at this moment; a later SetCaptureRate does not
			// clamp it again.
			transmitrate = Math.Min(Math.Max(0.0f,newrate), camserver.MaxFrameRate);			
		}
	
		public void SetCaptureRate(float newrate)
		{
			camserver.MaxFrameRate = newrate;
		}

		public void SetFrameSize(Size newsize)
		{	
			// A running camera server and client are stopped and restarted around the size change.
			if (camserver.FrameSize == newsize) return;
			if (running)
			{
				StopVideo();
				camserver.FrameSize = newsize;
				StartVideo();
			}
			else
				camserver.FrameSize = newsize;
		}

		public void SetProtocol(Protocol newprotocol)
		{
			protocol = newprotocol;
		}

		public void SetCompression(int newcompression)
		{
			compression = newcompression;
		}

		#region Video Packet class
		public enum Protocol {Raw, Jpeg};
		[Serializable()]
		public class VideoPacket
		{		
			
			public const int BYTES_PER_PIXEL = 3;
		
			#region Private member variables
			int _width;
			int _height;
			Protocol _encoding;
			/// <summary>
			/// Raw pixel bytes or encoded JPEG bytes, depending on _encoding.
			/// </summary>
			byte[] _imageData;
			#endregion Private member variables		
			
			public VideoPacket(Bitmap bitmap, Protocol encoding)
				: this(bitmap, encoding, 50)
			{

			} // end VideoPacket()
			
			#region Decoded image
			/// <summary>
			/// Not serialized, so a received packet decodes on its first GetBitmap call.
			/// </summary>
			[NonSerialized()]
			private Bitmap _decodedImageData = null;
			#endregion Decoded image
			
			#region Constructors
			public VideoPacket(Bitmap bitmap, Protocol encoding, int compressionRatio)
			{
				// Sanity checks
				if(bitmap == null)
				    throw new ArgumentNullException("bitmap");
				    
				// Prepare variables
				BitmapData bd = 
					bitmap.LockBits(
						new Rectangle(0, 0, bitmap.Width, bitmap.Height), 
						ImageLockMode.ReadWrite,
						System.Drawing.Imaging.PixelFormat.Format24bppRgb);
				
				_width = bitmap.Width;
				_height = bitmap.Height;
				_encoding = encoding;
				
				switch(_encoding)
				{
					case Protocol.Raw:
						// A 160x120 frame gives 160*120*3 = 57600 bytes.
						int length = bitmap.Width*bitmap.Height*BYTES_PER_PIXEL;
						_imageData = new byte[length];
						Marshal.Copy(bd.Scan0, _imageData, 0, length);
						break;
					
					case Protocol.Jpeg:
						JPEG jpeg = new JPEG(bitmap, compressionRatio);
						_imageData = jpeg.GetByteArray();
						break;

					default:
						throw new Exception("Invalid encoding protocol for video packet encoding");
				} // end switch
				
				bitmap.UnlockBits(bd);
			} // end VideoPacket()
			
			#endregion Constructors
			
			#region Public methods
			public int getWidth() 
			{
				return _width; 
			} // end getWidth()
			
			public int getHeight() 
			{
				return _height; 
			} // end getHeight()
			
			public long getSize()
			{
				return _imageData.Length;
			} // end getSize()

			public unsafe Bitmap GetBitmap()
			{
				// Decoded once per packet and then the same Bitmap is returned, so disposing it
				// affects every holder.
				if(_decodedImageData == null)
				{
					switch(_encoding)
					{
						case Protocol.Raw:
							_decodedImageData = 
								new Bitmap(_width, _height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
							BitmapData bd = _decodedImageData.LockBits(new Rectangle(0, 0, _width, _height), 
								ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
							Marshal.Copy(_imageData, 0, bd.Scan0, _imageData.Length);
							_decodedImageData.UnlockBits(bd);
							break;
						
						case Protocol.Jpeg:
							MemoryStream ms = new MemoryStream();
							ms.Write(_imageData, 0, _imageData.Length);
							ms.Position = 0;
							_decodedImageData = new Bitmap(ms); // the bitmap reads the stream as long as it lives
							break;

						default:
							throw new Exception("Invalid encoding protocol for video packet decoding");
					} // end switch
				} // end _decodedImageData check
				
				return _decodedImageData;
			} // end GetBitmap()			
			#endregion Public methods
		}
		#endregion Video Packet class

		/// <summary>
		/// Carries no data; its arrival means the peer received a frame.
		/// </summary>
		[Serializable()]
		public class VideoACKPacket
		{
			public VideoACKPacket(){}
		}
		#endregion Public interface

		#region Private methods
		/// <summary>
		/// Mode 1 keeps the frame that differed most from its predecessor, and mode 2 keeps a
		/// running blend; both return a bitmap owned by this class. When away, when tweening is
		/// off, or in any other mode, the input frame is returned.
		/// </summary>
		private Bitmap DoTweening(Bitmap frame)
		{
			if (tweening == true && away == false)
			{
				switch (conn.OfficeTweening)
				{
					case 1:
						// Save the most noticable difference
						if (prevframe != null)
						{
							float diff = 
							ImageAnalyzer.PercentDifferentPixels(diffthresh, frame, prevframe);

							prevframe.Dispose();
							prevframe = null;

							if (diff > maxdiff)
							{
								maxdiff = diff;

								if (mostchanged != null)
								{
									mostchanged.Dispose();
									mostchanged = null;
								}

								mostchanged = new Bitmap(frame);
							} // end if

							// Advances only when a previous frame exists, so the first frame after
							// start does not move the cycle.
							tweencount = (tweencount + 1) % conn.OfficeTweeningFrames;
						} // end if

						if (prevframe == null)
						{
							prevframe = new Bitmap(frame);
						} // end if

						if (mostchanged != null)
							return mostchanged;
						else
							return frame;

					case 2:
						// Save the average image
						if (prevframe != null)
						{
							// Each new frame weighs half, so a frame from three steps back counts
							// only 1/8.
							ImageManipulator.AlphaBlend(ref prevframe, frame, 0.5f);

							tweencount = (tweencount + 1) % conn.OfficeTweeningFrames;
						} // end if

						if (prevframe == null)
						{
							prevframe = new Bitmap(frame);
						} // end if


						return prevframe;
				} // end switch
			} // end if

			return frame;
		} // end DoTweening()

		private void camera_ReceivedFrame(object sender, CameraEventArgs e)
		{
			// Once the away frame is sent, camera frames are dropped entirely, including the local
			// display.
			if(away && awayimagesent)
				return;
    
    			// Do tweening; replace the camera image with a "tweened" image if necessary
  			Bitmap cameraImage = DoTweening(e.Bitmap);

			Bitmap old = showframe;

			// Save a copy of the original frame for transmitting
			// We discard the color of pixels that overlap with the privacy blinds
			showframe = new Bitmap(cameraImage);

			// Bands start every 25 pixels, and each is filled from its top with a white-to-gray
			// gradient.
			int overlapheight = 25*privacyblinds/100;
			Graphics g = Graphics.FromImage(showframe);
				
			if (overlapheight > 0)
			{
				LinearGradientBrush brush = null;

				for (int j=0; j<cameraImage.Height; j+= 25)
				{
					brush = 
						new LinearGradientBrush(new Point(0, j), new Point(0, j+25), 
						Color.White, Color.Gray);

					g.FillRectangle(brush, new Rectangle(0, j, showframe.Width, overlapheight));

					brush.Dispose();
					brush = null;
				} // end for
			} // end if

			// Do the away overlay
			if (away && awayoverlay != null)
			{
				g.DrawImage(awayoverlay, new Rectangle(0, 0, showframe.Width, showframe.Height));
			} // end if

			// Draw the local time
			float fraction = (float)cameraImage.Width / 160;
			g.DrawString(
				DateTime.Now.ToString("h:mm:ss"),
				new Font(FontFamily.GenericSansSerif, 7.0f*fraction),
				Brushes.Orange, 
				new PointF(2.0f*fraction, 2.0f*fraction));
			
			g.Flush();
			g.Dispose();
			g = null;

			// Show the local video frame
			if (LocalFrameReceived != null)
				LocalFrameReceived(this, showframe);

			if (old != null)
			{
				old.Dispose();
				old = null;
			} // end if


			// Only send every frame sometimes
			if (transmitting && conn.IsConnected && tweencount == 0)
			{
				double elapsed = (double)(DateTime.Now.Ticks - lasttransmitted)/TimeSpan.TicksPerSecond;

				// Without an ACK, the sender waits up to 5 s and then sends anyway.
				if (ackreceived == false && elapsed < 5.0)
				{
					return;
				} // end if

				// At rate 2, sends are at least 0.5 s apart; at rate 0, 1/0 is infinite, so
				// nothing is sent.
				if (elapsed > 0 && elapsed < (1.0/transmitrate))
				{
					return;
				} //end if

				VideoPacket vf = conn.TransmitVideoFrame(showframe, protocol, compression);
				lasttransmitted = DateTime.Now.Ticks;
				ackreceived = false;	
			
				Bitmap old2 = transmittedimage;
				// Kept until the next send, then disposed.
				transmittedimage = vf.GetBitmap();

				if (FrameTransmitted != null)
					FrameTransmitted(this, transmittedimage);

				if (old2 != null)
				{
					old2.Dispose();
					old2 = null;
				} // end if

				vf = null;

				// In away mode exactly one frame carrying the overlay is sent, after which camera
				// frames are ignored until IsAway is set to false.
				if(away)
				    awayimagesent = true;

				// Reset the maxdiff for video "tweening"
				maxdiff = float.MinValue;
			} // end if

		} // end camera_ReceivedFrame()

		private void conn_ObjectReceived(Object received)
		{
			if (received is VideoACKPacket)
			{
				ackreceived = true;

				// Until the peer's first frame arrives, ACKs are echoed so both sides can start;
				// afterwards each received frame is acknowledged instead.
				if (lastreceived == 0)
				{
					conn.AcknowledgeVideoFrameReceived();
				} // end if
			}
			else if (received is VideoPacket)
			{
				VideoPacket vp = (VideoPacket)received;
				Bitmap frame = vp.GetBitmap();
				lastreceived = DateTime.Now.Ticks;
				
				// This acknowledgement lets the peer send its next frame.
				conn.AcknowledgeVideoFrameReceived();
				
				if (frame != null && RemoteFrameReceived != null)
					RemoteFrameReceived(this, frame);
			}
			else
				throw new Exception("Unknown packet received!");
		} // end conn_ObjectReceived()

		#endregion Private methods
	} // end VideoManager
} // end MediaSpaceCore
