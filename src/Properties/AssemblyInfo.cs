using System.Runtime.InteropServices;

// Read by SousChefPlugin as its AssemblyId.
[assembly: Guid("5b0e3f8e-6c1d-4f2a-9a57-3d2c8b1e4f60")]
