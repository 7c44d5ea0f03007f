using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

internal class CompositeNode : CompositeBase {
	public static CompositeNode FromList(FilterList list) {
		if (list.elj >= 1) {
			return new CompositeNode(list);
		}
		return Empty;
	}

	public CompositeNode() : base(0) {
	}

	public CompositeNode(Filter filter) : base(1) { ccq(filter); }

	public CompositeNode(params Filter[] filters) : base(filters.Length) {
		for (int index = 0; index < filters.Length; index++) {
			ccq(filters[index]);
		}
	}

	public CompositeNode(FilterList list) : base(list.elj) {
		IEnumerator enumerator = list.GetEnumerator();
		try {
			while (enumerator.MoveNext()) {
				Filter filter = (Filter)enumerator.Current;
				ccq(filter);
			}
		}
		finally 
		{
			IDisposable disposable = enumerator as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
	}

	internal override void Serialize(ObjectWriter writer) {
		MemoryStream stream = new MemoryStream();
		ObjectWriter innerWriter = new ObjectWriter(stream);
		IEnumerator enumerator = GetEnumerator();
		try {
			while (enumerator.MoveNext()) {
				Filter filter = (Filter)enumerator.Current;
				innerWriter.WriteObject(filter);
			}
		}
		finally 
		{
			IDisposable disposable = enumerator as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
		DictionaryFactory.bob(innerWriter);
		byte[] data = stream.ToArray();
		writer.cgt(48, data);
	}

	public static readonly CompositeNode Empty = new CompositeNode();
}
