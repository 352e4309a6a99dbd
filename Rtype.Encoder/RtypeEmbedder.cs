using System;
using Rice;

public class RtypeEmbedder : Rice.IEmbedPrototype
{
    public void Embed(String path)
    {
        //embed our type here
        RiceManager.AddBuiltIn(Rencoder.TYPENAME, new PlainProtoTypeGetter(Rencoder.InstanceGetter));
    }
}
