using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.API;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace CRUD.Contour
{
    /// <summary>
    /// Конфигурация для модели EF Core для модели Contour.
    ///
    /// Определяет таблицу, первичный ключ и свойства.
    /// </summary>
    public class ContourEntityConfiguration : IEntityTypeConfiguration<ContourEntity>
    {
        /// <summary>
        /// Настраивает модель EF Core для модели Contour.
        /// </summary>
        /// <param name="builder">Строитель настроек EF Core</param>
        public void Configure(EntityTypeBuilder<ContourEntity> builder)
        {
            // Таблица
            builder.ToTable("hub.contours");

            // Первичный ключ
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id)
                .HasColumnName("id")
                ;

            // CreatedAt - Конверсия даты/времени на уровне модели EF
            builder.Property(x => x.CreatedAt)
                   .HasConversion(
                       // из .NET → БД
                       time => DateTimeHelper.ToUtc(time),

                       // из БД → .NET
                       time => DateTimeHelper.ToUtc(time)
                   );

            // UpdatedAt - Конверсия даты/времени на уровне модели EF
            builder.Property(x => x.UpdatedAt)
                   .HasConversion(
                       // из .NET → БД
                       time => DateTimeHelper.ToUtc(time),

                       // из БД → .NET
                       time => DateTimeHelper.ToUtc(time)
                   );
        }
    }
}
