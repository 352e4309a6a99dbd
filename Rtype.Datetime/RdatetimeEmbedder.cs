/*
 * Registers the datetime type with the runtime under its type name.
 */
using System;

using Rice;

public class RdatetimeEmbedder : IEmbedPrototype {
    public void Embed(String path) {
        RiceManager.AddBuiltIn(Rdatetime.TYPENAME, new PlainProtoTypeGetter(Rdatetime.InstanceGetter));
    }
}
