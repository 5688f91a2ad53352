using Sage.CloudID.OAuthClient.Exceptions;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Permissions;

namespace Sage.CloudID.OAuthClient.Storage.Internal
{
	/// <summary>
	/// Implements serialisation and deserialisation of the <see cref="Token"/> class
	/// </summary>
	/// <remarks>
	/// This class implements the underlying serialisation functionality as Token
	/// cannot be serialised, since the underlying raw token property cannot be
	/// marked as Serializable. This class wraps around the raw token SecureString
	/// (with the provided data), performs the serialisation, and can subsequently 
	/// return a Token instance with the correct data.
	/// </remarks>
	[Serializable()]
	public class SerialisableToken : ISerializable
	{
		/// <summary>
		/// The raw token value
		/// </summary>
		public SecureString RawToken { get; private set; }

		/// <summary>
		/// The expiration time of the raw token
		/// </summary>
		public Expiry Expiry { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="SerialisableToken"/> class.
		/// </summary>
		/// <param name="token"></param>
		public SerialisableToken(Token token)
		{
			// The token is required because both properties are copied from it.
			if (token == null)
			{
				throw new ArgumentNullException(nameof(token));
			}

			// This holds the same SecureString object as the Token, so disposing it through either
			// one affects both.
			RawToken = token.RawToken;
			Expiry = token.Expiry;
		}

		/// <summary>
		/// Create a new <see cref="Token"/> instance with the 
		/// same raw token data as this instance
		/// </summary>
		/// <returns>Token instance</returns>
		public Token ToToken()
		{
			// The new Token receives the same SecureString instance this wrapper holds.
			return new Token(RawToken, Expiry);
		}

		#region ISerializable Members
		/// <summary>
		/// Deserialise the specifed token data
		/// </summary>
		/// <param name="info">Serialisation info</param>
		/// <param name="context">Streaming context</param>
		protected SerialisableToken(SerializationInfo info, StreamingContext context)
		{
			// The names "T" and "E" must match GetObjectData. Renaming either breaks reading
			// tokens already on disk.
			RawToken = info.GetString("T").ToSecureString();
			// The "as" cast yields a null Expiry if the stored value is of another type.
			Expiry = info.GetValue("E", typeof(Expiry)) as Expiry;
		}

		/// <summary>
		/// Populates a <see cref="T:System.Runtime.Serialization.SerializationInfo"/> with the data needed to serialize the target object.
		/// </summary>
		/// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> to populate with data.</param>
		/// <param name="context">The destination (see <see cref="T:System.Runtime.Serialization.StreamingContext"/>) for this serialization.</param>
		/// <exception cref="T:System.Security.SecurityException">The caller does not have the required permission. </exception>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The raw token goes into the serialised form as a plain string. It is enciphered only
			// afterwards, by EncryptionHelper.
			info.AddValue("T", RawToken.FromSecureString());
			info.AddValue("E", Expiry);
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Serialise the specifed token
		/// </summary>
		public string Serialise()
		{
			// Create the formatter
			BinaryFormatter binaryFormatter = new BinaryFormatter();

			// Open a memory stream
			using (MemoryStream memoryStream = new MemoryStream())
			{
				// Serialise into the memory stream
				binaryFormatter.Serialize(memoryStream, this);

				// Encode the data
				return Convert.ToBase64String(memoryStream.ToArray());
			}
		}

		/// <summary>
		/// De-serialise the specifed serialised token value
		/// </summary>
		/// <param name="tokenData">Token data to deserialise</param>
		public static SerialisableToken Deserialise(string tokenData)
		{
			// Blank input, such as the null ReadValue returns for a missing file, maps to null
			// instead of throwing.
			if (string.IsNullOrWhiteSpace(tokenData))
			{
				return null;
			}

			// Create the formatter
			BinaryFormatter binaryFormatter = new BinaryFormatter();

			// Open a memory stream
			using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(tokenData)))
			{
				// Deserialise from the memory stream
				return binaryFormatter.Deserialize(memoryStream) as SerialisableToken;
			}
		}
		#endregion
	}
}
