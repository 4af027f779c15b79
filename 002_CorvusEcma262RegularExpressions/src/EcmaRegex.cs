using System.Buffers;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Wasm;
using System.Runtime.Intrinsics.X86;

namespace Corvus.Ecma262.RegularExpressions;
