using Microsoft.EntityFrameworkCore;

namespace CRUD.Contour
{
    /// <summary>
    /// Контекст базы данных EF Core для модели Contour (DbContext).
    /// </summary>
    public class ContourContext : DbContext
    {
        /// <summary>
        /// Набор сущностей Contour.
        /// </summary>
        public DbSet<ContourEntity> ContourCollection { get; set; }

        /// <summary>
        /// Конструктор для DI/явного создания опций.
        /// </summary>
        /// <param name="options">Параметры DbContext</param>
        public ContourContext(DbContextOptions<ContourContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Конструктор для создания DbContext по строке подключения.
        /// </summary>
        /// <param name="connection">Строка подключения к БД</param>
        public ContourContext(string connection)
            :base(new DbContextOptionsBuilder<ContourContext>()
                .UseNpgsql(connection)
                .UseLowerCaseNamingConvention()
                .Options)
        {
        }

        /// <summary>
        /// Настройка модели EF Core для модели Contour.
        /// </summary>
        /// <param name="modelBuilder">Строитель модели EF Core</param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Применяем конфигурации сущностей и общие настройки
            modelBuilder.ApplyConfiguration(new ContourEntityConfiguration());
        }
    }
}
