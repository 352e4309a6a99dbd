/*
 * Registers reader and writer built-ins by type name, each with a factory for an unopened
 * instance.
 */
using Rice;

public class RreaderAndRwriterEmbedder : IEmbedPrototype
{
	public void Embed(string path)
	{
		RiceManager.AddBuiltIn(Rreader.TYPENAME, new PlainProtoTypeGetter(Rreader.InstanceGetter));
		RiceManager.AddBuiltIn(Rwriter.TYPENAME, new PlainProtoTypeGetter(Rwriter.InstanceGetter));
	}
}
