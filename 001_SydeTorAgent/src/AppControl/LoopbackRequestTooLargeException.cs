/*
 * Declares a sealed internal IOException subtype that carries only its message.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SydeTor.Agent.AppControl;

internal sealed class LoopbackRequestTooLargeException(string message) : IOException(message);
