// Stand-in for the game's mod loader (SMAPI): an asset being edited in an AssetRequested edit, and its dictionary view.
namespace StardewModdingAPI;

public interface IAssetData
{
    /// <summary>Views the asset's data as a dictionary; the data must be one with those key and value types.</summary>
    IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() where TKey : notnull;
}

public interface IAssetDataForDictionary<TKey, TValue> where TKey : notnull
{
    IDictionary<TKey, TValue> Data { get; }
}

public sealed class AssetData : IAssetData
{
    public AssetData(IAssetName name, object data)
    {
        this.NameWithoutLocale = name;
        this.Data = data;
    }

    public IAssetName NameWithoutLocale { get; }

    /// <summary>The asset's data, edited in place.</summary>
    public object Data { get; }

    public IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() where TKey : notnull
    {
        if (this.Data is not IDictionary<TKey, TValue> dictionary)
            throw new InvalidCastException($"The asset '{this.NameWithoutLocale}' holds {this.Data.GetType().FullName}, not a dictionary of {typeof(TKey).Name} to {typeof(TValue).Name}.");
        return new DictionaryView<TKey, TValue>(dictionary);
    }

    private sealed class DictionaryView<TKey, TValue> : IAssetDataForDictionary<TKey, TValue> where TKey : notnull
    {
        public DictionaryView(IDictionary<TKey, TValue> data)
        {
            this.Data = data;
        }

        public IDictionary<TKey, TValue> Data { get; }
    }
}
