using System.Windows;

namespace RestaurantePro.Windows;

public partial class App : Application
{
}
