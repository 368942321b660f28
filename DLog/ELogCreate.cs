/*
 * Exception thrown when a log is created with a negative type.
 */
namespace DLog
{
	using System;

	class ELogCreate : Exception
	{
		public ELogCreate() : base()
		{

		}
	}
}
