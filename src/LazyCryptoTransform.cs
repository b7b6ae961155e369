/*
 * Wraps an ICryptoTransform that a factory builds only when first needed, then sends every block
 * call and property read to that one cached instance. After a final block, an instance that
 * reports it cannot be reused is disposed and dropped, so the next call asks the factory for a
 * fresh one.
 */
using System;
using System.Security.Cryptography;

namespace LazyCryptography
{
    internal class LazyCryptoTransform : IDisposable, ICryptoTransform
    {
        private readonly Func<ICryptoTransform> transformFactory;
        private ICryptoTransform cachedTransform;

        public LazyCryptoTransform(Func<ICryptoTransform> factory)
            : base()
        {
            transformFactory = factory;
        }

        public void Dispose()
        {
            cachedTransform?.Dispose();
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            return WithTransform(x => x.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset));
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            var result = WithTransform(x => x.TransformFinalBlock(inputBuffer, inputOffset, inputCount));
            // cachedTransform is not null here because WithTransform has just stored it.
            if (!cachedTransform.CanReuseTransform)
            {
                cachedTransform.Dispose();
                cachedTransform = null;
            }
            return result;
        }

        public int InputBlockSize => WithTransform(x => x.InputBlockSize);
        public int OutputBlockSize => WithTransform(x => x.OutputBlockSize);
        public bool CanTransformMultipleBlocks => WithTransform(x => x.CanTransformMultipleBlocks);
        public bool CanReuseTransform => WithTransform(x => x.CanReuseTransform);

        /// <summary>
        /// Uses the cached transform or builds a new one; the finally block caches it even when the
        /// action throws, so a failing call does not cause a second factory call next time.
        /// </summary>
        private T WithTransform<T>(Func<ICryptoTransform, T> action)
        {
            var transform = cachedTransform ?? transformFactory();
            try
            {
                return action(transform);
            }
            finally
            {
                cachedTransform = transform;
            }
        }
    }


}
