using System;
using Velderen.UCR10;

// Attaches to the reader, says what it is and lists the tags of one inventory round.
try
{
    var reader = Ucr10Reader.Open();
    Console.WriteLine(reader.Info + " · power " + reader.Power + " dBm · region " + reader.Region);
    foreach (var tag in reader.InventoryOnce(1000))
        Console.WriteLine(tag);
    reader.Close();
    return 0;
}
catch (Ucr10Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
