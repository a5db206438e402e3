namespace JalteTia.Core.Terrain;
