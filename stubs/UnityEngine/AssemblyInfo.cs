// Stand-in for the engine (Unity 6 API), written for this project, not the engine's code: lets the
// console host and the tests reach the stand-in's internal doors (input frames, UI events, animator state).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("PelnoZa.Host")]
[assembly: InternalsVisibleTo("PelnoZa.Tests")]
