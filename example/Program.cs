// The start: dotnet run --project example -- <AlgoRh850Std|AlgoRh850P1C> <argument> ...
// Host.cs does the part of the host program that loads the algorithm.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return new Host(Console.Out).Run(args);
        }
    }
}
