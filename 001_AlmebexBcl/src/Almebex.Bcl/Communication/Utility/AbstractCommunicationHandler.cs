using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.Utility
{
	/// <summary>
	/// Provides basic communication handling mechanisms.
	/// </summary>
	public abstract class AbstractCommunicationHandler
	{
		/// <summary>
		/// The context of the communication handler.
		/// </summary>
		protected ICommunicationContext Context { get; }

		/// <summary>
		/// The array factory.
		/// </summary>
		protected IArrayFactory ArrayFactory { get; }

		/// <summary>
		/// Instantiates a new communication handler.
		/// </summary>
		/// <param name="Context">The context object of the new communication handler.</param>
		/// <param name="ArrayFactory">The array factory of the new communication handler.</param>
		protected AbstractCommunicationHandler(ICommunicationContext Context, IArrayFactory ArrayFactory)
		{
			this.Context = Context ?? throw new ArgumentNullException(nameof(Context));
			this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
		}

		/// <summary>
		/// Gathers all exceptions from the interal pipeline elements and flattens them to a single exception dispatch object.
		/// This is a convenience method for getting a single exception to let go out of the communication handling process.
		/// This <b>does not</b> initiate the closing process of the pipeline.
		/// If there are more than one exception, an AggregateException may be returned.
		/// </summary>
		/// <param name="MainException">The reported main exception. May be null.</param>
		/// <returns>An exception that may be an AggregateException and a new exception dispatch object to represent it.</returns>
		protected ExceptionDispatchInfo GatherExceptions(Exception MainException)
		{
			var exceptions = new List<Exception>();

			if (MainException != null)
			{
				exceptions.Add(MainException);
			}

			exceptions.AddRange(Context.Processor.GatherExceptions());

			// Flatten unwraps nested AggregateExceptions, and Distinct drops an instance reported
			// both as the main exception and by the processor. The descending order puts the
			// comparer's highest-ranked exception first. The query is lazy, so Count and Single
			// each enumerate it again.
			IOrderedEnumerable<Exception> allExceptionsFlat = new AggregateException(exceptions).Flatten().InnerExceptions.Distinct().OrderByDescending(x => x, ExceptionComparer.CreateDefault());

			// With no exception gathered at all, the count is zero, and the else branch captures
			// an AggregateException that has no inner exceptions.
			if (allExceptionsFlat.Count() == 1)
			{
				return ExceptionDispatchInfo.Capture(allExceptionsFlat.Single());
			}
			else
			{
				return ExceptionDispatchInfo.Capture(new AggregateException(allExceptionsFlat));
			}
		}
	}
}
