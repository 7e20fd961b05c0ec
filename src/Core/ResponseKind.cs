/*
 * Declares three kinds of response that can be made to a message.
 */
namespace DesktopMail.Core;

public enum ResponseKind
{
    Reply,
    ReplyAll,
    Forward,
}
