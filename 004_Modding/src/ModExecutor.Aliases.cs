/*
 * The bundle pass names the cached superbundle GameModifiedSuperBundle and the catalog writer
 * IndexContext; both are the types ApplyModsUsingCacheAsync hands it.
 */
global using GameModifiedSuperBundle = Modding.ModdingCache.SuperBundleData;
global using IndexContext = Modding.ModExecutor.CatalogWriteContext;
// ResourceManager hands decoded resource data back as a MemoryStream.
global using ResourceData = System.IO.MemoryStream;
