/*
 * Registers the "encoder" type with RiceManager as a built-in, created through
 * Rencoder.InstanceGetter.
 */
using System;
using Rice;

public class RencoderEmbedder : Rice.IEmbedPrototype
{
    public void Embed(String path)
    {
        //embed our type here
        RiceManager.AddBuiltIn(Rencoder.TYPENAME, new PlainProtoTypeGetter(Rencoder.InstanceGetter));
    }
}
