/*
 * Sends a Shape and returns a Texture or null, either by default or to an optionally null target,
 * and each call can be cancelled.
 */
using System.Threading;

namespace App;

public interface IRequestSender
{
    Texture? SendRequest(Shape shape, CancellationToken cancellationToken= default(CancellationToken));
    Texture? SendRequestTo(string? target, Shape shape, CancellationToken cancellationToken= default(CancellationToken));
}
