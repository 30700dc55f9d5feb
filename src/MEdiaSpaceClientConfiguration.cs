using GT.Net;

namespace MEdiaSpaceCore
{
    // The configuration of the GT client that MediaSpaceConnection.Connect() starts
    public class MEdiaSpaceClientConfiguration : ClientConfiguration
    {
    } //MEdiaSpaceClientConfiguration
}
