/*
 * COM import of an Outlook recurrence pattern. Its read-write properties cover the kind of
 * recurrence, the interval, the days, the occurrence count, and the start and end dates and times.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	[Guid("00063044-0000-0000-C000-000000000046")]
	[ComImport]
	public interface RecurrencePattern
	{
		int DayOfMonth
		{
			[DispId(4096)]
			get;
			[DispId(4096)][param: In]
			set;
		}

		/// <summary>
		/// Holds OlDaysOfWeek flags combined with OR, so one pattern can name several weekdays.
		/// </summary>
		OlDaysOfWeek DayOfWeekMask
		{
			[DispId(4097)]
			get;
			[DispId(4097)][param: In]
			set;
		}

		DateTime EndTime
		{
			[DispId(4108)]
			get;
			[DispId(4108)][param: In]
			set;
		}

		int Instance
		{
			[DispId(4099)]
			get;
			[DispId(4099)][param: In]
			set;
		}

		int Interval
		{
			[DispId(4100)]
			get;
			[DispId(4100)][param: In]
			set;
		}

		int MonthOfYear
		{
			[DispId(4102)]
			get;
			[DispId(4102)][param: In]
			set;
		}

		bool NoEndDate
		{
			[DispId(4107)]
			get;
			[DispId(4107)][param: In]
			set;
		}

		int Occurrences
		{
			[DispId(4101)]
			get;
			[DispId(4101)][param: In]
			set;
		}

		DateTime PatternEndDate
		{
			[DispId(4098)]
			get;
			[DispId(4098)][param: In]
			set;
		}

		DateTime PatternStartDate
		{
			[DispId(4104)]
			get;
			[DispId(4104)][param: In]
			set;
		}

		/// <summary>
		/// RecurrenceType decides which of DayOfMonth, DayOfWeekMask, Instance and MonthOfYear
		/// apply. For example, olRecursMonthNth uses Instance together with DayOfWeekMask.
		/// </summary>
		OlRecurrenceType RecurrenceType
		{
			[DispId(4103)]
			get;
			[DispId(4103)][param: In]
			set;
		}

		DateTime StartTime
		{
			[DispId(4105)]
			get;
			[DispId(4105)][param: In]
			set;
		}

	}
}
