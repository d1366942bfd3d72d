using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Almebex.Bcl.Dataflow.Pipeline
{
	/// <summary>
	/// Interface of an element sending out data.
	/// </summary>
	public interface IPipelineProducer<TOut> : IPipelineElement
	{
		/// <summary>
		/// Dataflow source that holds this producer's items; GetNextAsync and LinkTo both work on
		/// this output.
		/// </summary>
		ISourceBlock<TOut> Output { get; }

		/// <summary>
		/// Gets the next element from the queue. Await completition.
		/// Will throw an Exception or return default if out of elements or faulted.
		/// </summary>
		Task<TOut> GetNextAsync();

		/// <summary>
		/// Gets the next element from the queue. Await completition.
		/// Will throw an Exception or return default if out of elements or faulted.
		/// Throws after timemout is expired.
		/// </summary>
		/// <param name="Timeout">Timeout in milliseconds.</param>
		Task<TOut> GetNextAsync(int Timeout);

		/// <summary>
		/// Overload without the completion flag; whether completion is passed on is left to the
		/// implementation.
		/// </summary>
		void LinkTo(IPipelineConsumer<TOut> Target);

		/// <summary>
		/// Links the element to an given consumer;
		/// </summary>
		/// <param name="NotifyCompletition">Notify the consumers queue when the producuers queue is compleated.</param>
		void LinkTo(IPipelineConsumer<TOut> Target, bool NotifyCompletition);
	}
}
