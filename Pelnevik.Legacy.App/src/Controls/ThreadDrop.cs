/*
 * An immutable record pairing a thread Guid with a read-only list of path strings.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.App.Controls;

public sealed record ThreadDrop(Guid Thread, IReadOnlyList<string> Paths);
