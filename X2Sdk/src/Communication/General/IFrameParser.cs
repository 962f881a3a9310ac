/*
 * Contract for turning one raw frame of bytes into a Message.
 */
namespace X2Sdk.Communication.General
{
    interface IFrameParser
    {
        Message ParseFrame(byte[] frameData);
    }
}
