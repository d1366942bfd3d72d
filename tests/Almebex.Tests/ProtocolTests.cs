/*
 * Unit checks on protocol building blocks. A transfer description is serialized and read back from
 * an offset inside a larger buffer. Feature offers and ciphers must reject bad input with
 * ArgumentException. Two encodings of a multi-byte type code must compare equal. SequenceProvider
 * numbering is checked, and a PauseHandler must be able to continue after its token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Almebex.Bcl.Communication.Cipher;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using Xunit;

namespace Almebex.Tests
{
    /// <summary>
    /// The rules that the packets and their pipeline rest on.
    /// </summary>
    public class ProtocolTests
    {
        [Fact]
        public void DescriptionIsParsedFromInsideALargerBuffer()
        {
            var Description = new TransferDescription("Data");
            Description.AddAuxiliaryField("Note", new byte[] { 1, 2 });
            Description.AddElement(new TransferElement("file.bin", 1, 0, 10, 0, ElementType.File));
            byte[] Bytes = Description.GetBytes();
            // 100 leading and 7 trailing zero bytes surround the description, so parsing must
            // honour both the offset and the length rather than read the whole array.
            byte[] Buffer = new byte[100].Concat(Bytes).Concat(new byte[7]).ToArray();

            var Parsed = new TransferDescription(Buffer, 100, Bytes.Length);

            Assert.Equal("Data", Parsed.Name);
            Assert.Equal(new byte[] { 1, 2 }, Parsed.AuxiliaryFields["Note"]);
            // The added file is found at index 1, and the next line expects two parsed elements,
            // one more than was added.
            Assert.Equal("file.bin", Parsed.Elements[1].GetPath());
            Assert.Equal(2, Parsed.Elements.Count);
        }

        [Fact]
        public void OfferWithAnEmptyFeatureFlagIsRefused()
        {
            // The first flag in the category is a zero-length array, which CreateOffer must reject
            // even though the second flag is valid.
            var Offer = new Dictionary<string, IEnumerable<byte[]>> { ["Category"] = new[] { new byte[0], new byte[] { 7 } } };

            Assert.Throws<ArgumentException>(() => new FeatureNegotiationPacket(new NonPooledArrayFactory()).CreateOffer(Offer, new DefaultValueFactory().CreateDefaultStructure(0)));
        }

        [Fact]
        public void CipherThatNeedsNoContainerIsRefusedAsSuch()
        {
            // ParamName is checked to show that the refusal concerns the cipher argument rather
            // than the empty key or the settings.
            var Error = Assert.Throws<ArgumentException>(() => new CipherFactory(new NonPooledArrayFactory()).CreateCipher(CipherFlag.None, new byte[0], true, new PipelineSettings(CancellationToken.None, 1, 1, 1)));

            Assert.Equal("Cipher", Error.ParamName);
        }

        [Fact]
        public void ContinuedAndReusableFormsOfAMultiByteTypeAreEqual()
        {
            // 129 is 1 with the top bit (128) set. AreEqual must treat the two first bytes as the
            // same type in either argument order.
            Assert.True(new byte[] { 1, 2 }.AreEqual(new byte[] { 129, 2 }));
            Assert.True(new byte[] { 129, 2 }.AreEqual(new byte[] { 1, 2 }));
        }

        [Fact]
        public void SequenceGivesTheOldNumberAndPeekTheCurrent()
        {
            var Sequence = new SequenceProvider();

            // IncreaseSequence returns the value from before the increment: 0 first, which leaves
            // 1 for Peek.
            Assert.Equal(0UL, Sequence.IncreaseSequence());
            Assert.Equal(1UL, Sequence.Peek());
            // A provider started at ulong.MaxValue reports that value unchanged through Peek.
            Assert.Equal(ulong.MaxValue, new SequenceProvider(ulong.MaxValue).Peek());
        }

        [Fact]
        public void PauseEndsWhenContinuedAfterCancellation()
        {
            using var Cancel = new CancellationTokenSource();
            var Pause = new PauseHandler(Cancel.Token);
            Pause.SignalPause();
            // Cancelling after the pause was signalled must not stop SignalContinuation from
            // clearing it.
            Cancel.Cancel();

            Pause.SignalContinuation();

            Assert.False(Pause.IsPauseSignaled);
        }
    }
}
