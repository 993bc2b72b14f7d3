/*
 * Maps artifact records to the PostgreSQL table "artifacts" through Entity Framework Core.
 * ArtifactEntity is the row shape, and ArtifactEntityConfiguration binds it to columns. The
 * configuration stores the three JSON members as jsonb text and parses them back on read, and it
 * passes the timestamp through ToUtc in both directions. ArtifactContext applies that
 * configuration when the model is built. The context can be created from injected options or
 * straight from a connection string.
 */
using SAL.API;
using SAL.CRUD.Core.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;	

namespace CRUD.Artifact 
{
	public class ArtifactEntity: IEntity<string>
	{
		public string Id {get;set;}
	
		public string Project {get;set;}
	
		public string Category {get;set;}
	
		public string Branch {get;set;}
	
		public string Origin {get;set;}
	
		public string Source_Code {get;set;}
	
		public string Content_Sha256 {get;set;}
	
		public JArray Compile_Errors {get;set;}
	
		public DateTime Modify_Timestamp {get;set;}
	
		public JObject Source_Data {get;set;}
	
		public JObject Logical_Dependencies {get;set;}
	
		public string Layer {get;set;}
	}


	public class ArtifactEntityConfiguration : IEntityTypeConfiguration<ArtifactEntity>
	{
		public void Configure (EntityTypeBuilder<ArtifactEntity> builder)
		{			
			builder.ToTable ("artifacts");			
			
			builder.HasKey (x => x.Id);
			
			// Id lives in the type_name column and the database never generates it, so every
			// insert must already carry a key.
			builder.Property (x => x.Id)
					.HasColumnName ("type_name")
					.ValueGeneratedNever ();    		
			
			// The value is written through ToIndentedJson and read back with JObject.Parse, so the
			// stored text must be a JSON object; a stored array or scalar would throw when the row
			// is read.
			builder.Property (x => x.Source_Data)
				   .HasColumnType ("jsonb")
                   .HasConversion (v => v.ToIndentedJson (), 
                                   v => JObject.Parse (v));
            
			builder.Property (x => x.Logical_Dependencies)
				   .HasColumnType ("jsonb")
                   .HasConversion (v => v.ToIndentedJson (), 
                                   v => JObject.Parse (v));                                                     
            
			// This column is read with JArray.Parse, unlike the two object columns above, so it
			// must hold a JSON array.
			builder.Property (x => x.Compile_Errors)
				   .HasColumnType ("jsonb")
                   .HasConversion (v => v.ToIndentedJson (), 
                                   v => JArray.Parse (v));                                                     
            
			// ToUtc runs both when writing and when reading, so the column and the entity see the
			// same conversion.
			builder.Property (x => x.Modify_Timestamp)
				   .HasConversion (time => time.ToUtc (), time => time.ToUtc ());
		}
	}


	public class ArtifactContext : DbContext
	{		
		public DbSet<ArtifactEntity> ArtifactCollection { get; set; }

		public ArtifactContext (DbContextOptions<ArtifactContext> options) : base (options)
		{		
		}

		/// <summary>
		/// This overload builds its own options: the Npgsql provider plus the lower-case naming
		/// convention. Only type_name is renamed explicitly here.
		/// </summary>
		public ArtifactContext (string connection): base (new DbContextOptionsBuilder<ArtifactContext>().UseNpgsql (connection).UseLowerCaseNamingConvention ().Options)
        {			
		}
		
		protected override void OnModelCreating (ModelBuilder modelBuilder)
		{		
			// Without this call the key, the type_name rename and the jsonb conversions would not
			// be part of the model.
			modelBuilder.ApplyConfiguration (new ArtifactEntityConfiguration ());					
		}
    }
}
