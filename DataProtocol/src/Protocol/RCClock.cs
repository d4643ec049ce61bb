using System;
using System.Linq;

namespace DataProtocol.Protocol
{
  /// <summary>
  /// A class used to store a Real Clock value.
  /// </summary>
  public class RCClock
  {
    #region Private members.
    /// <summary>
    /// Two-digit board years are offset from this century when the weekday is computed.
    /// </summary>
    const int actualCentury = 2000;

    /// <summary>
    /// Defaults of year 5, January 1st apply only until a constructor overwrites them.
    /// </summary>
    private byte year = 5;
    private byte month = 1;
    private byte day = 1;
    private byte weekDay;

    private byte hour;
    private byte minute;
    private byte second;
    private byte state;
    #endregion

    public byte Year
    {
      get { return year; }
      set { year = value; }
    }
    public byte Month
    {
      get { return month; }
      set { month = value; }
    }
    public byte Day
    {
      get { return day; }
      set { day = value; }
    }
    /// <summary>
    /// WeekDay has no setter. It is derived from the date in one constructor and taken from board
    /// data in the other.
    /// </summary>
    public byte WeekDay
    {
      get { return weekDay; }
    }
    public byte Hour
    {
      get { return hour; }
      set { hour = value; }
    }
    public byte Minute
    {
      get { return minute; }
      set { minute = value; }
    }
    public byte Second
    {
      get { return second; }
      set { second = value; }
    }

    public byte State
    {
      get { return state; }
      set { state = value; }
    }

    /// <summary>
    /// Initializes an instance of the RCClock class
    /// </summary>
    /// <param name="year">The year: an integer between 0 and 99 (both included)</param>
    /// <param name="month">The month: an integer between 1 and 12 (both included)</param>
    /// <param name="day">The day: an integer between 1 and 31 (both included). It must be a valid day for the given year and month.</param>
    /// <param name="hour">The hour: an integer between 0 and 23 (both included)</param>
    /// <param name="minute">The minute: an integer between 0 and 59 (both included)</param>
    public RCClock( byte year, byte month, byte day, byte hour, byte minute )
    {
      Year = year;
      Month = month;
      Day = day;
      // Throws ArgumentOutOfRangeException for an invalid date such as February 30th, so a bad
      // date fails before the clock can be written.
      DateTime wkDay = new DateTime( actualCentury + year, month, day );
      // Uses .NET DayOfWeek numbering, where Sunday is 0.
      weekDay = (byte)wkDay.DayOfWeek;

      Hour = hour;
      Minute = minute;
      Second = 0;

      // The local constructor sets Second and State to 0; only the board supplies real values for
      // them.
      State = 0;
    }

    /// <summary>
    /// Initializes an instance of the RCClock class using the given array (that must come from the DUA Board).
    /// </summary>
    /// <param name="boardArray">An array of bytes that must come from the DUA Board</param>
    public RCClock( byte[] boardArray )
    {
      // The board reply is state, year, month, day, weekday, hour, minute and second, one byte
      // each.
      if( boardArray.Length != 8 )
      {
        throw new ArgumentException( string.Format( "The given boardArray doesn't contain the necessary number of bytes : got {0} where we expected 8.", boardArray.Length ) );
      }

      // The values are copied as they arrive with no range check, so they may be outside the
      // ranges listed above.
      Year = boardArray[1];
      Month = boardArray[2];
      Day = boardArray[3];
      weekDay = boardArray[4];
      Hour = boardArray[5];
      Minute = boardArray[6];
      Second = boardArray[7];
      State = boardArray[0];
    }
  }
}
