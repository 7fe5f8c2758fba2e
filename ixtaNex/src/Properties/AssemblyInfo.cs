using System.Reflection;

// brateZo (002) names the collector service's account after this product.
[assembly: AssemblyProduct("Cyleno VMware Collector")]
