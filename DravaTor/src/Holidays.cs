using System.Collections;
using System.Data;
using System.Text;

namespace DravaTor
{
  /// <summary>
  /// Class Holidays
  /// </summary>
  public class Holidays
  {
    private Hashtable all = new Hashtable();
    private Hashtable fullday = new Hashtable();
    private Hashtable partday = new Hashtable();

    ///<summary>
    ///Holidays
    ///</summary>
    ///<param name="conn">
    ///DravaTor.DbConnection
    ///</param>
    public Holidays(DbConnection conn)
    {
      Init(null, conn);
    }
    ///<summary>
    ///Holidays
    ///</summary>
		///<param name="rowFilter">
		///Expression to select data. For example name=localname, etc. (without keywords WHERE and ORDER BY).
		///</param>
    ///<param name="conn">
    ///DravaTor.DbConnection
    ///</param>
    public Holidays(string rowFilter, DbConnection conn)
    {
      Init(rowFilter, conn);
    }
    /// <summary>
    /// rowFilter is pasted into the SQL text unchanged.
    /// </summary>
    private void Init(string rowFilter, DbConnection conn)
    {
      StringBuilder sql = new StringBuilder();
      sql.Append("SELECT name, date_, partday FROM sholiday");
      if (rowFilter != null && rowFilter.Length > 0)
      {
        sql.Append(" WHERE ");
        sql.Append(rowFilter);
      }
      DataTable dt = Data.Get(sql.ToString(), conn);
      foreach (DataRow dr in dt.Rows)
      {
        // Rows with a null date are skipped. Times are cut off, so every key is a midnight date.
        if (dr["date_"] != System.DBNull.Value)
        {
          System.DateTime d = ((System.DateTime)dr["date_"]).Date;
          // When dates repeat, the first row read keeps its name. A date can be in both fullday
          // and partday if its rows differ in partday.
          if (!all.Contains(d))
          {
            all.Add(d, dr["name"].ToString());
          }
          // An empty or null partday value marks a full-day holiday. Any other text marks a
          // part-day holiday.
          if (dr["partday"].ToString().Length == 0)
          {
            if (!fullday.Contains(d))
            {
              fullday.Add(d, dr["name"].ToString());
            }
          }
          else
          {
            if (!partday.Contains(d))
            {
              partday.Add(d, dr["name"].ToString());
            }
          }
        }
      }
      dt.Dispose();
      dt = null;
    }
		/// <summary>
		/// System.Collections.Hashtable
		/// </summary>
		public System.Collections.Hashtable All
		{
			get { return all; }
		}
    /// <summary>
		/// System.Collections.Hashtable
		/// </summary>
		public System.Collections.Hashtable Fullday
		{
			get { return fullday; }
		}
		/// <summary>
		/// System.Collections.Hashtable
		/// </summary>
		public System.Collections.Hashtable Partday
		{
			get { return partday; }
		}
		/// <summary>
		/// Is Weekend
		/// </summary>
		/// <param name="value">DateTime</param>
		/// <returns>bool</returns>
		public bool Weekend(System.DateTime value)
		{
			return (value.DayOfWeek == System.DayOfWeek.Saturday || value.DayOfWeek == System.DayOfWeek.Sunday);
		}
		/// <summary>
		/// Is Holiday in All
		/// </summary>
		/// <param name="value">DateTime</param>
		/// <returns>bool</returns>
		public bool Contains(System.DateTime value)
		{
			// This counts any holiday, part-day ones included, so AddWorkDays also skips part-day
			// holidays.
			return (Weekend(value) || all.Contains(value.Date));
		}
    /// <summary>
    /// Holiday Name from All
    /// </summary>
    /// <param name="value">DateTime</param>
    /// <returns>string</returns>
    public string Name(System.DateTime value)
    {
      return (all.Contains(value.Date) ? (string)all[value.Date] : null);
    }
    /// <summary>
    /// Is date part day in Partday
    /// </summary>
    /// <param name="value">DateTime</param>
    /// <returns>bool</returns>
    public bool PartDay(System.DateTime value)
    {
      return partday.Contains(value.Date);
    }
    /// <summary>
    /// Add work days
    /// </summary>
    /// <param name="date">System.DateTime (start date)</param>
    /// <param name="value">int (days)</param>
    /// <returns>System.DateTime</returns>
    public System.DateTime AddWorkDays(System.DateTime date, int value)
    {
      int x = 0;
      // The start date itself is never counted. Example: Friday + 1 gives the next Monday when
      // neither day is a holiday. A value of 0 returns the date unchanged.
      if (value > 0)
      {
        while (value != x)
        {
          date = date.AddDays(1);
          if (!Contains(date))
          {
            x++;
          }
        }
      }
      else if (value < 0)
      {
        while (value != x)
        {
          date = date.AddDays(-1);
          if (!Contains(date))
          {
            x--;
          }
        }
      }
      return date;
    }
    /// <summary>
    /// Measure work days
    /// </summary>
    /// <param name="startdate">System.DateTime</param>
    /// <param name="enddate">System.DateTime</param>
    /// <returns>double (days)</returns>
    public double MeasureWorkDays(System.DateTime startdate, System.DateTime enddate)
    {
      double result = 0;
      System.DateTime d1 = startdate.Date;
      System.DateTime d2 = enddate.Date;
      if (d1 > d2)
      {
        return 0;
      }
      // Both end dates count. Part-day holidays count 0.5, and full-day holidays and weekends
      // count 0.
      while (d1 <= d2)
      {
        if (!Weekend(d1) && !fullday.Contains(d1))
        {
          if (partday.Contains(d1))
          {
            result += 0.5;
          }
          else
          {
            result += 1;
          }
        }
        d1 = d1.AddDays(1);
      }
      // The start's time of day is taken off and the part of the end day after its time is taken
      // off. Example: 09:00 to 17:00 on one workday gives 1 - (540 + 1440 - 1020)/1440 = 0.333.
      int i1 = startdate.Hour * 60 + startdate.Minute;
      int i2 = enddate.Hour * 60 + enddate.Minute;
      if (i1 != 0 && i2 == 0)
      {
        result -= i1 / 1440.0; // 1 day = 1440 minutes;
      }
      if (i1 != 0 && i2 != 0)
      {
        result -= (i1 + 1440 - i2) / 1440.0;
      }
      if (i1 == 0 && i2 != 0)
      {
        result -= (1440 - i2) / 1440.0;
      }
      // The time corrections can push a short span below zero, so the result is held at 0.
      if (result < 0)
      {
        result = 0;
      }
      return result;
    }
  }
}
