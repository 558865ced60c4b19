namespace ReviewBench.Core;

public readonly record struct SingleMulti(double SingleCore, double MultiCore);
