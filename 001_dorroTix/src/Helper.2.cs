using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Net.Sockets;

namespace dorroTix
{
    public static class Helper
    {
    }
}
