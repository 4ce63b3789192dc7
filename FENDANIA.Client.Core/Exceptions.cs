/*
 * Defines two exception types, ConnectServerException and CallServerException, each with only the
 * three standard Exception constructors and no state of its own.
 */
using System;

namespace FENDANIA.Client.Core
{
   public class ConnectServerException : Exception
   {
      public ConnectServerException()
      {
      }

      public ConnectServerException(string message)
          : base(message)
      {
      }

      /// <summary>
      /// Keeps innerException so the underlying cause stays reachable through the chained
      /// exception.
      /// </summary>
      public ConnectServerException(string message, Exception innerException)
          : base(message, innerException)
      {
      }
   }

   public class CallServerException : Exception
   {
      public CallServerException()
      {
      }

      public CallServerException(string message)
          : base(message)
      {
      }

      public CallServerException(string message, Exception innerException)
          : base(message, innerException)
      {
      }
   }
}
