using System;
using System.Drawing;

namespace MEdiaSpaceCore
{
    // MediaSpaceConnection's events
    public delegate void DisconnectedHandler(bool expected);
    public delegate void StateUpdatedHandler(object sender, string settingkey);
    public delegate void ObjectSentHandler(object sent);
    public delegate void ObjectReceivedHandler(object received);
    public delegate void ChatUpdatedHandler(string sender, string message);
    public delegate void SkypeUserUpdatedHandler(string username);
    public delegate void FileTransferRequestedHandler(string path);
    public delegate void DoorAvailableChangedHandler(bool isavailable);
    public delegate void DoorStatusChangedHandler(bool status);
    public delegate void TriggerHandler(bool triggered);
    public delegate void PhoneLockedHandler(string user, bool locked);

    // VideoManager's events
    public delegate void FrameReceivedHandler(object sender, Bitmap frame);
}
