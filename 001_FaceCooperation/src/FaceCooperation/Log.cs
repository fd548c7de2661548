/*
 * Gives this namespace its own Log type: an empty subclass of Communications.Log that adds no
 * members.
 */
using Serilog;
using Serilog.Exceptions;

namespace FaceCooperation {
    class Log : Communications.Log {
    }
}
