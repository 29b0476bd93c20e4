global using Xunit;
global using NorsaRo.API.Helpers;
