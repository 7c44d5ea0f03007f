using System;

// Parameters together with the source of the message's initialisation vector; only the inner parameters are passed to the block cipher
internal sealed class WrappedStream : RSACryptoTransform {
	private readonly RSACryptoTransform inner;
	private readonly IIvProvider ivProvider;

	public WrappedStream(RSACryptoTransform inner, IIvProvider ivProvider) {
		if (inner == null) throw new ArgumentNullException("inner");
		if (ivProvider == null) throw new ArgumentNullException("ivProvider");
		this.inner = inner;
		this.ivProvider = ivProvider;
	}

	public RSACryptoTransform Inner {
		get { return inner; }
	}

	public IIvProvider IvProvider {
		get { return ivProvider; }
	}
}
