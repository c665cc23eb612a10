/*
 * An exception that carries a message and an integer error code; the parameterless constructor
 * leaves the code at zero.
 */
using System;

namespace PelteTra
{
  public class JellyException : Exception
  {
    int m_errorCode;

    public JellyException(string msg, int code) : base(msg) {
      errorCode = code;
    }
    public JellyException() : base() { }
    public int errorCode {
      get { return m_errorCode; }
      set { m_errorCode = value; }
    }

  }
}
