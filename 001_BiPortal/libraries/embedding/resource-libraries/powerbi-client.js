// Placeholder: the front end's copy of this embedding library is not part of these sources; the seeding stores this file as a resource library.
