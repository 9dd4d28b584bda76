// Usings that the files assume without writing them.
global using System.IO;
global using MeloongCore;
