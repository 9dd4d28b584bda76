// Usings that the first commit's files assume without writing them.
global using System.IO;
global using MeloongCore;
