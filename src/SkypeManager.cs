/*
 * Manages Skype voice calls by driving the desktop client through one static COM object: it starts
 * and attaches the client, places and ends calls, and answers incoming calls automatically. The
 * constructor subscribes to call and user status events and then connects; the result is stored
 * once and decides whether StartCall and CurrentUsername do anything. Call status events set or
 * clear the current call and raise CallIncoming, CallConnected and CallingAvailable for listeners.
 * Because the COM object is static, every instance shares it, and Dispose only removes this
 * instance's handlers.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SKYPE4COMLib;

namespace MEdiaSpaceCore
{
	public class SkypeManager : IDisposable
	{
		#region Private constants
		/// <summary>
		/// Serves two budgets: RunClient counts seconds, polling once a second, while ConnectClient
		/// adds 5 for each failed Attach.
		/// </summary>
		private static int RECONNECT_TIMEOUT = 30; // in second
		#endregion Private constants

		#region Private member variables
		/// <summary>
		/// Static, so every SkypeManager shares this COM object and its event source.
		/// </summary>
		private static Skype skype = new SkypeClass();
		/// <summary>
		/// Set by PlaceCall or by answering a ringing call, and set to null when the call reaches
		/// any status other than routing, early media, ringing or in progress.
		/// </summary>
		private Call skypecall;

		private string targetusername;
		/// <summary>
		/// Written only by the constructor.
		/// </summary>
		private bool isavailable;
		#endregion Private member variables

		#region Public event handlers
		public delegate void CallConnectedHandler(bool talking);
		public delegate void CallIncomingHandler();
		public delegate void CallingAvailableHandler(bool available);
		public event CallConnectedHandler CallConnected;
		public event CallingAvailableHandler CallingAvailable;
		public event CallIncomingHandler CallIncoming;
		#endregion Public event handlers
		
		#region Public interface
		public SkypeManager()
		{
			skype.CallStatus += new CallStatusEventHandler(skype_CallStatus);
			skype.UserStatus += new UserStatusEventHandler(skype_UserStatus);
			// Runs synchronously, so the constructor can block while the client starts and
			// attaches.
			isavailable = ConnectClient();
		} // end SkypeManager()

		public string CurrentUsername
		{
			get 
			{ 
				if (skype != null && isavailable)
					return skype.CurrentUserHandle;

				return null;
			}
		}

		public string TargetUsername
		{
			set { targetusername = value; }
			get { return targetusername; }
		}
		
		public bool IsTalking
		{
			get 
			{ 
				if (skype == null || skypecall == null)
					return false;

				// A call that is still routing or in early media counts as not talking.
				return (skype.CurrentUserStatus == TUserStatus.cusOnline) && 
				       (skypecall.Status == TCallStatus.clsInProgress);
			}
		}

		public bool IsAvailable
		{
			get { return isavailable; }
		}
		
public bool IsSkypeRunning()
{
// Finds a process named Skype before touching the COM client, but returns the client's own
// IsRunning flag, so a live process can still yield false.
Process[] p = Process.GetProcessesByName("Skype");
if (p.Length > 0)
{
bool res = skype.Client.IsRunning;
try
{
skype.Client.Minimize();
}catch{}
return res;
}
return false;

}
		
		private bool RunClient()
		{
			int timeout = 0;
			// If the client reports running on the third one-second poll, this returns true after
			// about 3 s; if it never does, it returns false after 30 polls.
			if (!IsSkypeRunning())
			{
				
				
				try
				{
					skype.Client.Start(true, true);
				}
				catch(COMException)
				{
					return false;
				} // end catch

				while (!skype.Client.IsRunning)
				{
					System.Threading.Thread.Sleep(1000);

					timeout++;
					if (timeout >= RECONNECT_TIMEOUT) 
						return false;
				} // end while
			
			}
			
			try
			{
				skype.Client.Minimize();
			}
			catch{}

	
			return true;
		}

		private bool ConnectClient()
		{
			int timeout = 0;
		
		
			// RunClient is tried only when no Skype process is found.
			if (!IsSkypeRunning() && !RunClient()) return false;

			// Each failed Attach adds 5 to timeout, so six failures (5, 10 … 30) end the loop with
			// false.
			while (skype.AttachmentStatus != TAttachmentStatus.apiAttachSuccess)
			{
				if (timeout >= RECONNECT_TIMEOUT)	return false;
				
				try
				{
					skype.Attach(5, true);
					skype.Client.Minimize();
				}
				catch (COMException)
				{
					timeout += 5;
					System.Threading.Thread.Sleep(1000);
				}
			} // end while
			
			try
			{
				skype.Client.Minimize();
			}
			catch{}		
			
			return true;
		}

		
		public void StartCall()
		{
			// Does nothing without a target name or when the constructor failed to connect.
			if (targetusername == null || !isavailable) return;

                        bool ok = IsSkypeRunning();

			if (!ok)
			{
				if (RunClient())
				{
					if (ConnectClient())
						ok = true;
				}
			}

			if (!ok)
				throw new Exception("Could not initiate call because client was not responding.");

			// An offline user is switched online first, since a call cannot be placed while
			// offline.
			if (skype.CurrentUserStatus == TUserStatus.cusOffline)
				skype.ChangeUserStatus(TUserStatus.cusOnline);

			User usr = skype.User[targetusername];
			if (usr == null)
			{
				throw new Exception("Couldn't find the Skype user \""+targetusername+"\".");
			} // end if

			// false tells listeners a call is being placed; it is set back to true on failure, in
			// StopCall, or by the call status handler.
			if (CallingAvailable != null)
				CallingAvailable(false);

			try
			{
				skypecall = skype.PlaceCall(usr.Handle, null, null, null);
			}
			catch (COMException)
			{
				if (CallingAvailable != null)
					CallingAvailable(true);

				// On failure the client is restarted if it died, and StopCall resets listener
				// state before the exception propagates.
				if (!IsSkypeRunning())
				{
					if (RunClient()) ConnectClient();					
				}
				
				StopCall();
				throw new Exception("Couldn't connect to the Skype user \""+targetusername+"\".");
			} // end catch
		} // end StartCall()

		/// <summary>
		/// Errors from Finish are ignored, and listeners always get CallConnected(false) and
		/// CallingAvailable(true), even when there is no call.
		/// </summary>
		public void StopCall()
		{
			if (skypecall != null)
			{
				try
				{
					skypecall.Finish();
				}
				catch (COMException){}
			} // end if
			
			if (CallConnected != null)
				CallConnected(false);

			if (CallingAvailable != null)
				CallingAvailable(true);
		} // end StopCall()
		#endregion Public interface

		#region Skype event handlers implementation
		private void skype_CallStatus(Call pCall, TCallStatus status)
		{
			switch (status)
			{
				// A ringing call is answered at once and becomes the current call; CallIncoming is
				// raised before it is answered.
				case TCallStatus.clsRinging:
					if (CallIncoming != null)
						CallIncoming();
			
					skypecall = pCall;
					skypecall.Answer();
					break;
				
				case TCallStatus.clsInProgress:
					if (CallConnected != null)
						CallConnected(true);
					
					if (CallingAvailable != null)
						CallingAvailable(true);
					break;

				// Intermediate states leave the current call and listener state untouched.
				case TCallStatus.clsRouting:
				case TCallStatus.clsEarlyMedia:
					break;

				// Any other status is treated as the end of the call.
				default:
					if (CallConnected != null)
						CallConnected(false);
					
					if (CallingAvailable != null)
						CallingAvailable(true);

					skypecall = null;
					break;
			}
		} // end skype_CallStatus()

		private void skype_UserStatus(TUserStatus status)
		{
			// Reattaches when the user goes offline; the result is discarded and isavailable keeps
			// its value.
			if (status == TUserStatus.cusOffline)
				ConnectClient();
		} // end skype_UserStatus()
		#endregion Skype event handlers implementation

		#region Cleanup

		/// <summary>
		/// Static, so it acts on the shared client; failures are ignored.
		/// </summary>
		public static void Minimize()
		{

			try
			{
				skype.Client.Minimize();
			}
			catch{}

		}
		
		public void Dispose()
		{
			skype.CallStatus -= new CallStatusEventHandler(skype_CallStatus);
			skype.UserStatus -= new UserStatusEventHandler(skype_UserStatus);
			// The call reference is dropped without Finish, so an active call is not ended here.
			skypecall = null;
		} // end Dispose()
		#endregion Cleanup
	} // end SkypeManager
} // end MediaSpaceCore
